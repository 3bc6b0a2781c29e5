/*
 * Appends timestamped lines, each tagged with the assembly version, to AlneFen.log in a ModLogs
 * folder under the user's Personal folder.
 */
using System;
using System.IO;

namespace DRADATO.VillageEnterprisePatch
{
    internal static class StartupLog
    {
        private const string FileName = "AlneFen.log";

        internal static void Write(string message)
        {
            // Any failure, from building the path to writing the file, is swallowed, so a call to
            // Write never throws.
            try
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Mount and Blade II Bannerlord", "Configs", "ModLogs");
                Directory.CreateDirectory(directory);
                var version = typeof(StartupLog).Assembly.GetName().Version;
                string path = Path.Combine(directory, FileName);
                File.AppendAllText(path,
                    DateTimeOffset.Now.ToString("O") + " [v" + version + "] " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
