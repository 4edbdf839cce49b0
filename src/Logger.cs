/*
 * Writes timestamped lines to a per-run log file and passes each line to any LineWritten
 * subscriber. Init must run first: it creates Dir and sets FilePath, and it logs the version and
 * whether the program runs as administrator.
 */
using System;
using System.IO;

namespace MiroLor
{
    internal static class Logger
    {
        /// <summary>
        /// Read only by Init, so a new value takes effect only if it is set before Init.
        /// </summary>
        public static string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VitrionOfficeCleaner", "logs");
        /// <summary>
        /// Stays null until Init runs; until then Write only raises LineWritten.
        /// </summary>
        public static string FilePath;
        public static event Action<string> LineWritten;

        private static readonly object Sync = new object();

        public static void Init()
        {
            Directory.CreateDirectory(Dir);
            FilePath = Path.Combine(Dir, BuildInfo.Name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            Write(string.Format("{0} {1} iniciado (Administrador: {2}).",
                BuildInfo.Name, BuildInfo.Version, Program.IsAdmin ? "sim" : "não"));
        }

        public static void Write(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message;
            // Holding the lock keeps file order and event order the same across threads, and
            // subscribers run inside it on the writer's thread.
            lock (Sync)
            {
                if (FilePath != null) File.AppendAllText(FilePath, line + Environment.NewLine);
                if (LineWritten != null) LineWritten(line);
            }
        }
    }
}
