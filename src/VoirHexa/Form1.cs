/*
 * Shows a file as a hex dump, 32 rows of 16 bytes, with a printable-character column and a status
 * line describing the byte under the mouse. Painting drives loading: whenever the byte window is
 * null, OnPaint calls ChargerFichier, which opens the file on first use, sets up the scroll bar
 * and reads the window at the current address. Scrolling, keys, opening a file and dropping a file
 * all change the shared address or file state, set the window to null and call Refresh, so the
 * next paint reloads it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace VoirHexa {
    public partial class Form1 : Form {
        /// <summary>
        /// Byte offset chosen by the scroll bar or keys; it need not be a multiple of 16, so reads
        /// and labels round it down to a row start.
        /// </summary>
        private int adresseBase;
        /// <summary>
        /// Window of at most 512 bytes starting at the rounded address; null means it must be
        /// reloaded on the next paint, or that loading failed.
        /// </summary>
        private byte[] bytes;
        /// <summary>
        /// Stays null until the first load, and is set back to null to make the next load reopen
        /// Program.NomFic.
        /// </summary>
        private FileStream f;
        private bool enUTF8;
        private Font policeTitre = new Font("Consolas", 20);
        private Font policeProp = new Font("Arial", 15);
        private Font policeFixe = new Font("Consolas", 12);
        /// <summary>
        /// Hovered cell as (column 0–15, row 0–31), or null when the pointer is outside both grids.
        /// </summary>
        private Point? souris;
        /// <summary>
        /// Names for byte codes 0–31, indexed directly by the byte value, so it must keep exactly
        /// 32 entries.
        /// </summary>
        private static string[] contrôles =
            { "NUL",       "SOH",   "STX", "ETX",        "EOT",      "ENQ",       "ACK", "BEL",        "BS",
              "HT",        "NL",    "VT",  "FF",         "CR",       "SO",        "SI",  "DLE",        "DC1",
              "DC2",       "DC3",   "DC4", "NAK",        "SYN",      "ETB",       "CAN", "EM",         "SUB",
              "ESC",       "FS",    "GS",  "RS",          "US"};

        public Form1() {
            InitializeComponent();
            AllowDrop = true;
            scroll.PreviewKeyDown += (s, e) => e.IsInputKey = true; // flèches pour la barre (Mono)
        }

        protected override void OnPaint(PaintEventArgs e) {
            // If loading fails, bytes stays null and the placeholder screen below is drawn
            // instead.
            if (bytes == null) ChargerFichier();
            e.Graphics.DrawLine(Pens.Gray, 0, 526, ClientSize.Width, 526);
            if (bytes == null) {
                e.Graphics.DrawString("Voir Hexa, par Paul Martin © 2011-2013", policeTitre, Brushes.Blue, 5, 5);
                e.Graphics.DrawString("Logiciel gratuit provenant de http://www.paulmartin.example", policeProp, Brushes.Gray, 5, 35);
                e.Graphics.DrawString("Aucun fichier chargé (ou fichier inaccessible).", policeProp, Brushes.Red, 5, 85);
                e.Graphics.DrawString("Glisser-déposer ou double-clic pour ouvrir un fichier...", policeProp, Brushes.Gray, 5, 530);
                Text = "Voir Hexa";
                e.Graphics.DrawLine(Pens.Gray, 0, 62, ClientSize.Width, 62);
                scroll.Visible = false;
            } else Dessiner(e.Graphics);
            base.OnPaint(e);
        }

        private void Dessiner(Graphics g) {
            try {
                int adresse = 0;
                // Row labels show the rounded address plus 16 per row: with adresseBase 1000 the
                // first row reads 000003E0 (992).
                for (int i = 0; i != 32; i++) {
                    if (i*16 < bytes.Length) g.DrawString(string.Format("{0:X8}", adresse + (adresseBase / 16) * 16), policeFixe, Brushes.Blue, 6, 5 + i * 16);
                    adresse += 16;
                    // In a short final window, indexing past bytes.Length throws; the catch ends
                    // drawing at that point, leaving the rest of the grid blank.
                    for (int a = 0; a != 16; a++) g.DrawString(string.Format("{0:X2}", bytes[16 * i + a]), policeFixe, Brushes.Black, 108 + a * 26, 5 + i * 16);
                }
            } catch { ; }
            try {
                for (int i = 0; i != 32; i++)
                    for (int a = 0; a != 16; a++)
                        g.DrawString(string.Format("{0}", CarOuPoint(bytes[16 * i + a])), policeFixe, Brushes.Green, 550 + a * 12, 5 + i * 16);
            } catch { ; }
            if (souris.HasValue) {
                // Offset within the window, not the file; the file offset is rebuilt below by
                // adding the rounded base.
                int adresseSouris = souris.Value.Y * 16 + souris.Value.X;
                if (adresseSouris < bytes.Length) {
                    g.DrawRectangle(Pens.Red, souris.Value.X * 26 + 110, souris.Value.Y * 16 + 7, 20, 16);
                    g.DrawRectangle(Pens.Red, souris.Value.X * 12 + 110 + 442, souris.Value.Y * 16 + 7, 10, 16);
                    if (enUTF8) g.DrawString(string.Format("{0:X8}({0}) : code {1:X2}({1}{2})",
                                                            adresseSouris + (adresseBase / 16) * 16, bytes[adresseSouris], UTF8De(bytes, adresseSouris)), policeFixe, Brushes.Red, 6, 532);
                    else g.DrawString(string.Format("{0:X8}({0}) : code {1:X2}({1}{2})",
                                                            adresseSouris + (adresseBase / 16) * 16, bytes[adresseSouris], ISO8859De(bytes, adresseSouris)), policeFixe, Brushes.Red, 6, 532);
                } else g.DrawString("Voir Hexa, par P.M. 2011", policeFixe, Brushes.Gray, 6, 532);
            } else g.DrawString("Voir Hexa, par P.M. 2011", policeFixe, Brushes.Gray, 6, 532);
            if (enUTF8) g.DrawString("(UTF-8)", policeFixe, Brushes.Black, ClientSize.Width - 100, 532);
        }

        /// <summary>
        /// Describes one byte for the status line: control name, ASCII character, or its role in
        /// UTF-8. Only bytes inside the current window are examined, so a sequence cut by the
        /// window's end is only reported as a start.
        /// </summary>
        private string UTF8De(byte[] bytes, int a) {
            byte b = bytes[a];
            if (b < 32) return ", « " + contrôles[b] + " »";
            if (32 <= b && b < 127) return ", '" + (char)b + "'";
            if ((b & 0xe0) == 0xc0) {
                if (a + 1 >= bytes.Length) return ", début d'un caractère UTF-8 sur deux octets";
                else return ", UTF-8 sur deux octets : '" + (char)(((b & 0x1f) << 6) + (bytes[a + 1] & 0x3f)) + "'";
            }
            if ((b & 0xf0) == 0xe0) {
                if (a + 2 >= bytes.Length) return ", début d'un caractère UTF-8 sur trois octets";
                // Example: E2 82 AC gives (2 << 12) + (2 << 6) + 0x2C = 0x20AC.
                return ", UTF-8 sur trois octets : '" + (char)(((b & 0xf) << 12) + ((bytes[a + 1] & 0x3f) << 6) + (bytes[a + 2] & 0x3f)) + "'";
            }
            // Four-byte sequences are named but not decoded, as they do not fit in one char.
            if ((b & 0xf8) == 0xf0) {
                return ", début d'un caractère UTF-8 sur quatre octets";
            }
            if ((b & 0xc0) == 0x80) {
                return ", partie d'un caractère UTF-8";
            }
            // Reached for 127 and for bytes 0xF8–0xFF.
            return "";
        }

        private string ISO8859De(byte[] bytes, int a) {
            byte b = bytes[a];
            if (b < 32) return ", « " + contrôles[b] + " »";
            // Codes 128–159 get no character shown.
            if (128 <= b && b < 160) return "";
            return ", ISO-8859 : '" + (char)b + "'";
        }

        private void ChargerFichier() {
            // Rounds the address down to a row start, e.g. 1000 becomes 992.
            int a = (adresseBase/16)*16;
            try {
                if (f == null) { // première fois
                    f = File.OpenRead(Program.NomFic);
                    if (f.Length >= 3) {
                        byte[] code = new byte[3];
                        f.Read(code, 0, 3);
                        // EF BB BF is the UTF-8 byte order mark.
                        enUTF8 = code[0] == 239 && code[1] == 187 && code[2] == 191; // Tag UTF (courant)
                        // The stream is now just past those three bytes, so the heuristic samples
                        // from offset 3.
                        if (!enUTF8) DétecterUTF8SansTag(); // détection heuristique des fichiers UTF-8 sans tag
                    }
                    scroll.Visible = f.Length > 512;
                    // Maximum is length − 1 + 511 with LargeChange 512, so the highest value the
                    // bar itself can reach is length − 1: a 1000-byte file gives Maximum 1510 and
                    // a top value of 999.
                    scroll.Maximum = (int)f.Length - 1;
                    scroll.SmallChange = 16; scroll.Maximum += 511;
                    scroll.LargeChange = 512;
                }
                scroll.Value = adresseBase;
                scroll.Focus();
                // The final window can be shorter than 512 bytes.
                bytes = new byte[Math.Min(512, f.Length - a)];
                f.Seek(a, SeekOrigin.Begin);
                f.Read(bytes, 0, bytes.Length);
                Text = "Voir Hexa - " + Program.NomFic;
            } catch { bytes = null; }// RAZ bytes
        }

        /// <summary>
        /// Counts bytes with the high bit set and lead bytes (top two bits set) followed by a
        /// continuation byte; the continuation is skipped, so a valid two-byte sequence adds one to
        /// each count. Example: ten such pairs give nNon 10 and nUTF8 10, so UTF-8 is chosen since
        /// 10 ≥ 5, while Latin-1 accents followed by ASCII give nUTF8 0.
        /// </summary>
        private void DétecterUTF8SansTag() {
            byte[] sample = new byte[4096];
            int lu = f.Read(sample, 0, 4096);
            int nUTF8 = 0, nNon = 0;
            for (int i = 0; i < lu; i++) {
                byte b = sample[i];
                if ((b & 0x80) != 0) nNon++;
                if ((b & 0xc0) == 0xc0 && i < lu - 1 && (sample[i + 1] & 0xc0) == 0x80) { // début->ok
                    nUTF8++; i++;
                }
            }
            if (nUTF8 > 0 && nUTF8 >= nNon / 2) enUTF8 = true;
        }

        private char CarOuPoint(byte b) { if (32 <= b && b < 127) return (char)b; else return '∙'; }

        private void Form1_DoubleClick(object sender, EventArgs e) {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = false; dlg.CheckFileExists = true;
            if (dlg.ShowDialog() != DialogResult.OK) return;
            Program.NomFic = dlg.FileName;
            // Clearing f and bytes makes the Refresh paint reopen and reread from the start.
            bytes = null; adresseBase = 0;
            f = null; scroll.Value = 0; Refresh();
        }

        private void Form1_DragDrop(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] FileList = (string[])e.Data.GetData(DataFormats.FileDrop);
                Program.NomFic = FileList[0];
                bytes = null; f = null;
                adresseBase = 0; scroll.Value = 0;
                Refresh();
            }
        }

        private void Form1_DragOver(object sender, DragEventArgs e) {
            e.Effect = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] FileList = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only a single existing file is accepted; the drop handler then uses its first
                // name.
                if (FileList != null && FileList.Length == 1 && File.Exists(FileList[0]))
                    e.Effect = DragDropEffects.Copy;
            }
        }

        private void Form1_MouseClick(object sender, MouseEventArgs e) { ; }

        private void Form1_MouseMove(object sender, MouseEventArgs e) {
            souris = null;
            if (e.Location.Y >= 5 && e.Location.Y < 517) {
                // Hex cells are 26 pixels wide from x 108; text cells are 12 pixels wide from x
                // 550, with a 2-pixel offset, so x 600 gives column (600 − 552) / 12 = 4.
                if (e.Location.X >= 108 && e.Location.X < 108 + 32 * 13) souris = new Point((e.Location.X - 108) / 26, (e.Location.Y - 5) / 16);
                else if (e.Location.X >= 550 && e.Location.X < 550 + 32 * 6) souris = new Point((e.Location.X - (550 + 2)) / 12, (e.Location.Y - 5) / 16);
            }
            Refresh();
        }

        private void Form1_MouseLeave(object sender, EventArgs e) { souris = null; Refresh(); }

        private void scroll_Scroll(object sender, ScrollEventArgs e) { ; }

        private void scroll_ValueChanged(object sender, EventArgs e) {
            // Every change of the bar, including those set from code, moves the address and forces
            // a reload.
            adresseBase = scroll.Value; bytes = null; Refresh();
        }

        private void Form1_KeyPress(object sender, KeyPressEventArgs e) { ; }

        private void Form1_KeyDown(object sender, KeyEventArgs e) {
            if (f == null) return;
            int b0 = adresseBase;
            switch (e.KeyCode) {
                case Keys.PageDown: adresseBase = adresseBase + 512; break; case Keys.PageUp: adresseBase = adresseBase - 512; break;
                case Keys.Down: adresseBase = adresseBase + 16; break; case Keys.Up: adresseBase = adresseBase - 16; break;
                case Keys.Home: adresseBase = 0; break; case Keys.End: adresseBase = (int)f.Length; break;
            }
            // Clamps to 0 through length − 1, which also turns End into the last byte.
            adresseBase = Math.Max(0, Math.Min((int)f.Length - 1, adresseBase));
            // Only a real move updates the bar and consumes the key, so keys at either limit do
            // nothing.
            if (b0 != adresseBase) {
                scroll.Value = adresseBase;
                e.Handled = true;
                bytes = null; Refresh();
            }
        }
   }
}
