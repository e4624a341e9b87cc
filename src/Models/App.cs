/*
 * Parses the updater's properties text, a series of "key: value;" entries, into an App. GetApp
 * looks for Program:, NewName: and VersionCode: and takes the text after each key up to the next
 * semicolon, trimmed. It keeps only the first occurrence of each key.
 */
using System;

namespace ProgramUpdate.Models
{
    public class App
    {
        public string AppExe { get; set; }
        public string NewName { get; set; }
        public int Version { get; set; }

        public static App GetApp(string text)
        {
            App app = new App();
            //properties parse başlangıç
            //AppExe
            if (text.Contains("Program:"))
            {
                int indexStart = text.IndexOf("Program:") + "Program:".Length;
                // IndexOf on the remainder gives the value's length, e.g. "Program: a.exe;" gives
                // a start of 8 and a length of 6, and Trim yields a.exe.
                int indexEnd = text.Substring(indexStart).IndexOf(";");
                app.AppExe = text.Substring(indexStart, indexEnd).Trim();
            }

            //NewName
            if (text.Contains("NewName:"))
            {
                int indexStart = text.IndexOf("NewName:") + "NewName:".Length;
                int indexEnd = text.Substring(indexStart).IndexOf(";");
                app.NewName = text.Substring(indexStart, indexEnd).Trim();
            }

            //VersionCode
            int startVersiyon = text.IndexOf("VersionCode:") + "VersionCode:".Length;
            int endVersiyon = text.Substring(startVersiyon).IndexOf(";");
            string versionText = text.Substring(startVersiyon, endVersiyon).Trim();
            // Non-numeric text makes Convert.ToInt32 throw a FormatException, which reaches the
            // caller.
            app.Version = Convert.ToInt32(versionText);

            return app;
        }
    }
}
