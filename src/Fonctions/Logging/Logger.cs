/*
 * Appends one timestamped line to addin.log under the local application data folder for each Info,
 * Warn or Error call, adding the exception type, message and stack trace for errors. Each write
 * opens and closes the file under a lock, then checks the size and rolls the log over past 2 MiB.
 * Every failure is swallowed, so logging never throws to its caller.
 */
using System;
using System.IO;

namespace Outils_Excel___Zalteno.Fonctions.Logging
{
    /// <summary>
    /// Journal texte ultra-léger, 100% local.
    /// Aucune requête réseau. Fichier % LocalAppData %\Cogeparc\OutilsExcel\addin.log,
    /// remis à zéro automatiquement au-delà de 2 Mo.
    /// Usage : Logger.Info("...")  /  Logger.Error("...", ex)
    /// </summary>
    internal static class Logger
    {
        private static readonly string _logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zalteno", "OutilsExcel", "addin.log");

        private static readonly object _lock = new object();

        public static void Info(string message) => Write("INFO", message, null);
        public static void Warn(string message) => Write("WARN", message, null);
        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
                    // The file is reopened for each message, so it is closed between writes and
                    // can be renamed by TrimIfTooLarge.
                    using (var sw = new StreamWriter(_logPath, append: true))
                    {
                        sw.Write($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {message}");
                        if (ex != null)
                            sw.Write($" :: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                        sw.WriteLine();
                    }
                    TrimIfTooLarge();
                }
            }
            catch { /* le logging ne doit jamais faire planter l'appelant */ }
        }

        private static void TrimIfTooLarge()
        {
            try
            {
                var info = new FileInfo(_logPath);
                // The limit is 2 * 1024 * 1024 = 2,097,152 bytes. A file of 2,097,153 bytes is
                // renamed to addin.log.1, replacing any earlier backup, and the next write starts
                // a fresh addin.log.
                if (info.Exists && info.Length > 2 * 1024 * 1024)
                {
                    string backup = _logPath + ".1";
                    if (File.Exists(backup)) File.Delete(backup);
                    File.Move(_logPath, backup);
                }
            }
            catch { }
        }
    }
}
