/*
 * Stores an optional first command-line argument as the file name to show, then runs the main
 * window's message loop.
 */
using System;
using System.Windows.Forms;

namespace VoirHexa {
    public static class Program {
        public static string NomFic;

        [STAThread]
        static void Main(string[] args) {
            if (args.Length > 0) NomFic = args[0];
            Application.Run(new Form1());
        }
    }
}
