/*
 * Tests the hex viewer window with xUnit, reading its private fields and calling its protected
 * handlers by reflection through the Outils helpers. Each test writes a known byte pattern to a
 * temporary file and opens it. It then drives the window by keys, mouse moves, double click, drag
 * and drop or the scrollbar. Finally it checks the 512-byte view, the base address, the title or
 * painted pixels. Tests share the static Program.NomFic and the list of open forms, so the
 * assembly attribute turns off parallel runs. Windows and dialogs that block are handled by
 * WinForms timers, whose ticks run inside the blocking message loop.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoirHexa.Tests {
    public class Form1Tests {
        /// <summary>
        /// Large enough that a 512-byte page (32 lines of 16) leaves the scrollbar visible and End
        /// stops at address 19999.
        /// </summary>
        private static readonly byte[] gros = Outils.Suite(20000);
        private static readonly string nomGros = Outils.Fichier(gros);

        /// <summary>
        /// Take stops at the end of the array, so a range past the end gives a shorter expected
        /// array.
        /// </summary>
        private static byte[] Extrait(byte[] octets, int debut, int n) { return octets.Skip(debut).Take(n).ToArray(); }

        // lance Program.Main et relève le titre et la barre de la fenêtre affichée
        private static Tuple<string, bool> Lancer(params string[] args) {
            // Stays null if the tick never runs before Main returns.
            Tuple<string, bool> vu = null;
            // The timer is started before Main blocks in Application.Run. Its tick fires inside
            // that loop, records the title and scrollbar visibility of the last open form, and
            // closes it. Closing ends Run, so the Invoke below returns.
            Timer t = new Timer { Interval = 300 };
            t.Tick += (s, e) => {
                t.Stop();
                Form1 vue = (Form1)Application.OpenForms[Application.OpenForms.Count - 1];
                vue.Refresh();
                vu = Tuple.Create(vue.Text, vue.Champ<VScrollBar>("scroll").Visible);
                vue.Close();
            };
            t.Start();
            // Main is not public, so it is reached through the assembly entry point; the string
            // array travels as the single argument.
            typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return vu;
        }

        // répond au dialogue d'ouverture : un fichier, ou Annuler (null)
        private static void Repondre(string fichier) {
            // Must be called before the action that opens the dialog, because the tick has to fire
            // inside the dialog's own modal loop.
            Timer t = new Timer { Interval = 200 };
            t.Tick += (s, e) => {
                t.Stop();
                Form dlg = Application.OpenForms[Application.OpenForms.Count - 1];
                if (fichier == null) dlg.CancelButton.PerformClick();
                else {
                    // The editable combo box is taken as the file-name box; its text is set, then
                    // the accept button confirms.
                    dlg.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fichier;
                    dlg.AcceptButton.PerformClick();
                }
            };
            t.Start();
        }

        // la touche comme la boucle de messages la passe au contrôle qui a le focus
        private static void Touche(Form1 vue, Keys touche) {
            // Sends the key to the focused child control, or to the form if no child has focus;
            // 0x100 is WM_KEYDOWN. If pre-processing does not consume the message, WndProc is
            // called by reflection because it is protected.
            Control cible = vue.Controls.Cast<Control>().FirstOrDefault(c => c.Focused) ?? vue;
            Message m = Message.Create(cible.Handle, 0x100, (IntPtr)touche, IntPtr.Zero);
            if (cible.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed)
                typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cible, new object[] { m });
        }

        // ouvre un autre fichier et vérifie qu'il est montré depuis son début
        private static void OuvrirUnAutre(Form1 vue, Action<string> ouvrir) {
            // Starts at 3 instead of 0 (3, 10, 17…), so a stale view of the large file cannot pass
            // the byte comparison.
            byte[] autre = Outils.Suite(1000, 3);
            string nom = Outils.Fichier(autre);
            ouvrir(nom);
            Assert.Equal("Voir Hexa - " + nom, vue.Text);
            // Callers first move to the end of the large file, so 0 here proves the position was
            // reset.
            Assert.Equal(0, vue.Champ<int>("adresseBase"));
            Assert.Equal(Extrait(autre, 0, 512), vue.Champ<byte[]>("bytes"));
        }

        [Fact]
        public void DemarrageSurUnFichierSinonEcranDAccueil() {
            // Main assigns NomFic only when it gets arguments, so the field is cleared before
            // launching without one. A missing file falls back to the plain title with no
            // scrollbar.
            Assert.Equal(Tuple.Create("Voir Hexa - " + nomGros, true), Lancer(nomGros));
            Program.NomFic = null;
            Assert.Equal(Tuple.Create("Voir Hexa", false), Lancer());
            Assert.Equal(Tuple.Create("Voir Hexa", false), Lancer(nomGros + ".absent"));
        }

        [Fact]
        public void VueHexaDe32LignesDe16Octets() {
            Form1 vue = Outils.Afficher(nomGros);
            Bitmap image = vue.Peindre();
            Assert.Equal("Voir Hexa - " + nomGros, vue.Text);
            Assert.Equal(Extrait(gros, 0, 512), vue.Champ<byte[]>("bytes"));
            // Row 31, at y = 5 + 31·16, is the last line of the page. The address should be blue
            // near the left edge, and the hex bytes black from x 108.
            Assert.True(image.Dessine(new Rectangle(6, 5 + 31 * 16, 90, 16), Color.Blue));
            Assert.True(image.Dessine(new Rectangle(108, 5 + 31 * 16, 400, 16), Color.Black));

            byte[] court = Outils.Suite(20);
            vue = Outils.Afficher(Outils.Fichier(court));
            image = vue.Peindre();
            Assert.Equal(court, vue.Champ<byte[]>("bytes"));
            Assert.False(vue.Champ<VScrollBar>("scroll").Visible);
            // 20 bytes make a full first line and 4 bytes on the second. Each hex cell is 26 px
            // wide, so nothing should be drawn from 108 + 4·26 on that line, nor anywhere from row
            // 3 down.
            Assert.True(image.Dessine(new Rectangle(108, 5 + 16 + 6, 100, 8), Color.Black));
            Assert.False(image.Dessine(new Rectangle(108 + 4 * 26, 5 + 16 + 6, 300, 8), Color.Empty));
            Assert.False(image.Dessine(new Rectangle(6, 5 + 3 * 16, 700, 16), Color.Empty));
        }

        [Theory]
        [InlineData("\uFEFFabc", "utf-8", true)]
        [InlineData("L'été à Noël, où ça ?", "utf-8", true)]
        [InlineData("L'été à Noël, où ça ?", "iso-8859-1", false)]
        public void DetectionDeLUTF8(string texte, string codage, bool enUTF8) {
            // A byte-order mark or valid accented sequences count as UTF-8. The same text in
            // ISO-8859-1 puts lone bytes such as 0xE9 before a non-continuation byte, so it must
            // not. The indicator near the bottom right is drawn black only in the UTF-8 case.
            Form1 vue = Outils.Afficher(Outils.Fichier(Encoding.GetEncoding(codage).GetBytes(texte)));
            Assert.Equal(enUTF8, vue.Champ<bool>("enUTF8"));
            Assert.Equal(enUTF8, vue.Peindre().Dessine(new Rectangle(vue.ClientSize.Width - 100, 534, 60, 16), Color.Black));
        }

        [Fact]
        public void SurvolDUnOctet() {
            Form1 vue = Outils.Afficher(Outils.Fichier(Outils.Suite(20)));
            Rectangle basDePage = new Rectangle(6, 534, 300, 16);
            // x 139 falls in the hex cell of byte 1 (134 = 108 + 26), and x 567 in that byte's
            // character cell. Either position should highlight both cells in red and write a red
            // description at the bottom.
            foreach (int x in new[] { 139, 567 }) {
                vue.Appeler("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, 10, 0));
                Bitmap image = vue.Peindre();
                Assert.True(image.Dessine(new Rectangle(134, 6, 24, 19), Color.Red));
                Assert.True(image.Dessine(new Rectangle(562, 6, 14, 19), Color.Red));
                Assert.True(image.Dessine(basDePage, Color.Red));
            }
            // y 58 is row 3, beyond the two rows of 20 bytes, so no byte is hovered. Leaving the
            // window must also clear the description.
            vue.Appeler("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 139, 58, 0));
            Assert.False(vue.Peindre().Dessine(basDePage, Color.Red));
            vue.Appeler("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 139, 10, 0));
            vue.Appeler("OnMouseLeave", EventArgs.Empty);
            Assert.False(vue.Peindre().Dessine(basDePage, Color.Red));
        }

        [Fact]
        public void DescriptionDeLOctetSurvole() {
            Form1 vue = new Form1();
            // Index 2 starts a valid two-byte 'é', and index 3 is its continuation byte. Index 4
            // starts the three-byte '€'. Index 7 (0xF0) is followed by 0xE2, which is not a
            // continuation byte, so only the lead byte is described. Index 8 is cut short by the
            // end of the array. Null entries and index 9 are not checked.
            byte[] utf8 = { 10, 65, 0xC3, 0xA9, 0xE2, 0x82, 0xAC, 0xF0, 0xE2, 0x82 };
            string[] attendu = { ", « NL »", ", 'A'", ", UTF-8 sur deux octets : 'é'", ", partie d'un caractère UTF-8",
                                 ", UTF-8 sur trois octets : '€'", null, null, ", début d'un caractère UTF-8 sur quatre octets",
                                 ", début d'un caractère UTF-8 sur trois octets" };
            for (int a = 0; a < attendu.Length; a++)
                if (attendu[a] != null) Assert.Equal(attendu[a], vue.Appeler("UTF8De", utf8, a));
            // 31 is a control character with a name, 0xE9 prints 'é', and 0x85 gets an empty
            // description.
            byte[] iso = { 31, 0xE9, 0x85 };
            Assert.Equal(", « US »", vue.Appeler("ISO8859De", iso, 0));
            Assert.Equal(", ISO-8859 : 'é'", vue.Appeler("ISO8859De", iso, 1));
            Assert.Equal("", vue.Appeler("ISO8859De", iso, 2));
        }

        [Fact]
        public void BarreDeDefilement() {
            Form1 vue = Outils.Afficher(nomGros);
            // Setting Value moves the base address to 1000, and the view starts at the line
            // holding it: 992 = 62·16.
            vue.Champ<VScrollBar>("scroll").Value = 1000;
            Assert.Equal(1000, vue.Champ<int>("adresseBase"));
            Assert.Equal(Extrait(gros, 992, 512), vue.Champ<byte[]>("bytes"));
        }

        [Fact]
        public void ClavierDansLeFichier() {
            Form1 vue = Outils.Afficher(nomGros);
            // PageDown adds 512 and Down/Up move 16. Up at 0, and PageDown at the end, leave the
            // position unchanged. End goes to the last byte, 19999, whose line starts at 19984 =
            // 1249·16 and holds 16 bytes.
            Keys[] touches = { Keys.PageDown, Keys.Down, Keys.Up, Keys.PageUp, Keys.Up, Keys.End, Keys.PageDown, Keys.Home, Keys.End };
            int[] adresses = { 512, 528, 512, 0, 0, 19999, 19999, 0, 19999 };
            for (int i = 0; i < touches.Length; i++) {
                Touche(vue, touches[i]);
                Assert.Equal(adresses[i], vue.Champ<int>("adresseBase"));
                Assert.Equal(adresses[i], vue.Champ<VScrollBar>("scroll").Value);
            }
            Assert.Equal(Extrait(gros, 19984, 16), vue.Champ<byte[]>("bytes"));
        }

        [Fact]
        public void ClavierJusquALaFinDUnPetitFichier() {
            byte[] petit = Outils.Suite(304);
            Form1 vue = Outils.Afficher(Outils.Fichier(petit));
            for (int i = 0; i < 20; i++) Touche(vue, Keys.Down);
            Assert.Equal(303, vue.Champ<int>("adresseBase"));
            Assert.Equal(Extrait(petit, 288, 16), vue.Champ<byte[]>("bytes"));
        }

        [Fact]
        public void OuvertureParDoubleClic() {
            Form1 vue = Outils.Afficher(nomGros);
            // Moving to the end first shows that cancelling the dialog keeps both the position and
            // the title.
            Touche(vue, Keys.End);
            Repondre(null);
            vue.Appeler("OnDoubleClick", EventArgs.Empty);
            Assert.Equal(19999, vue.Champ<int>("adresseBase"));
            Assert.Equal("Voir Hexa - " + nomGros, vue.Text);

            OuvrirUnAutre(vue, nom => { Repondre(nom); vue.Appeler("OnDoubleClick", EventArgs.Empty); });
        }

        [Fact]
        public void OuvertureParGlisserDeposer() {
            Form1 vue = Outils.Afficher(nomGros);
            Touche(vue, Keys.End);
            // A single existing file should be accepted as Copy. Two files, or a file that does
            // not exist, should give None.
            string[][] glisses = { new[] { nomGros }, new[] { nomGros, nomGros }, new[] { nomGros + ".absent" } };
            DragDropEffects[] effets = { DragDropEffects.Copy, DragDropEffects.None, DragDropEffects.None };
            for (int i = 0; i < glisses.Length; i++) {
                DragEventArgs e = new DragEventArgs(new DataObject(DataFormats.FileDrop, glisses[i]), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
                vue.Appeler("OnDragOver", e);
                Assert.Equal(effets[i], e.Effect);
            }
            OuvrirUnAutre(vue, nom => vue.Appeler("OnDragDrop",
                new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { nom }), 0, 0, 0, DragDropEffects.All, DragDropEffects.Copy)));
        }
    }
}
