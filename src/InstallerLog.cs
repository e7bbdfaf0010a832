using System;
using System.IO;

namespace GalvoTia
{
    internal static class InstallerLog
    {
        /// <summary>
        /// Appends one timestamped line to installer.log beside the agent's log. It never throws,
        /// because the engine writes here from inside its catch and rollback paths.
        /// </summary>
        internal static void Write(string message)
        {
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sytanex");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "installer.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
