/*
 * Builds Form1 as Program would, by setting Program.NomFic first, and reaches its non-public
 * instance members by reflection. It paints into bitmaps for pixel checks and writes byte patterns
 * to temporary files.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VoirHexa.Tests {
    // Form1 tel que Program le lance ; ses membres privés et protégés par réflexion
    static class Outils {
        private const BindingFlags membres = BindingFlags.NonPublic | BindingFlags.Instance;

        public static Form1 Afficher(string nomFic) {
            Program.NomFic = nomFic;
            Form1 vue = new Form1();
            // Showing and refreshing lays out and paints the window before a test reads it.
            vue.Show(); vue.Refresh();
            return vue;
        }

        public static T Champ<T>(this Form1 vue, string nom) {
            // GetField returns null for an unknown name, so a misspelled field fails with a
            // NullReferenceException.
            return (T)typeof(Form1).GetField(nom, membres).GetValue(vue);
        }

        public static object Appeler(this Form1 vue, string nom, params object[] args) {
            return typeof(Form1).GetMethod(nom, membres).Invoke(vue, args);
        }

        public static Bitmap Peindre(this Form1 vue) {
            Bitmap image = new Bitmap(vue.ClientSize.Width, vue.ClientSize.Height);
            // The bitmap starts fully transparent, so after OnPaint only pixels actually painted
            // have a nonzero alpha.
            using (Graphics g = Graphics.FromImage(image)) vue.Appeler("OnPaint", new PaintEventArgs(g, vue.ClientRectangle));
            return image;
        }

        // un pixel de cette couleur dans le rectangle ? (Color.Empty : un pixel quelconque)
        public static bool Dessine(this Bitmap image, Rectangle r, Color couleur) {
            for (int x = r.Left; x < r.Right; x++)
                for (int y = r.Top; y < r.Bottom; y++) {
                    Color c = image.GetPixel(x, y);
                    // Nonzero alpha means painted; only RGB is compared, so named and ARGB colours
                    // match alike.
                    if (c.A > 0 && (couleur.IsEmpty || c.R == couleur.R && c.G == couleur.G && c.B == couleur.B)) return true;
                }
            return false;
        }

        public static string Fichier(byte[] contenu) {
            string nom = Path.GetTempFileName();
            File.WriteAllBytes(nom, contenu);
            return nom;
        }

        public static byte[] Suite(int n, int debut = 0) {
            byte[] octets = new byte[n];
            // The byte cast wraps modulo 256: with start 0 the bytes run 0, 7, 14…, and i = 37
            // gives 259, stored as 3.
            for (int i = 0; i < n; i++) octets[i] = (byte)(debut + i * 7);
            return octets;
        }
    }
}
