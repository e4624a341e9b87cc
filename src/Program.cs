/*
 * Entry point that starts the update form with a properties URL and the calling program's path,
 * both taken from the command line.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ProgramUpdate
{
    static class Program
    {
        private const int argCount = 2;
        /// <summary>
        /// Ana giriş noktasıdır.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // An unquoted path with spaces arrives split into several arguments; joining
            // everything after the first with single spaces rebuilds it, e.g. URL, C:\My, App.exe
            // gives C:\My App.exe.
            if(args.Length > argCount)
            {
                args[1] = string.Join(" ", args.Skip(1));
            }

            if (args.Length >= argCount)
            {
                Application.Run(new FormUpdate(args[0], args[1]));
            }
            else
            {
                // With too few arguments both strings are empty, and FormUpdate_Load then shows a
                // message and closes at once.
                Application.Run(new FormUpdate("", ""));
            }

        }
    }
}
