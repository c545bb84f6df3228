/*
 * Writes timestamped, level-tagged lines to a log file under the user's application data folder
 * without making callers wait for disk. The log methods only add to an unbounded queue. One
 * background task, started by the static constructor, takes the entries in order, rotates the file
 * when needed and appends each line. A failed write or rotation is swallowed, so that entry is
 * dropped and the loop goes on.
 */
using System.Collections.Concurrent;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace QuariTro
{
    public static class QuarevelLogger
    {
        private static readonly string logDirectory;
        private static readonly string logFilePath;
        private static readonly BlockingCollection<string> logQueue;

        /// <summary>
        /// Logs go to ApplicationData/Quarevel/logs/QuarevelLog.txt. The directory is created on first use
        /// of the class.
        /// </summary>
        static QuarevelLogger()
        {
            logDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarevel", "logs");
            logFilePath = System.IO.Path.Combine(logDirectory, "QuarevelLog.txt");
            logQueue = new BlockingCollection<string>();

            Directory.CreateDirectory(logDirectory);

            // Start a background task to process log entries
            Task.Run(ProcessQueue);
        }

        public static void LogInfo(string message)
        {
            // The timestamp is local time taken when the entry is queued, not when it is written,
            // to the second.
            Enqueue($"[INFO] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}");
        }

        public static void LogWarning(string message)
        {
            Enqueue($"[WARNING] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}");
        }

        public static void LogError(string message)
        {
            Enqueue($"[ERROR] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}");
        }

        public static void LogDebug(string message)
        {
            Enqueue($"[DEBUG] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}");
        }

        private static void Enqueue(string logEntry)
        {
            // Add log entry to the collection for the background task to process
            logQueue.Add(logEntry);
        }

        private static async Task ProcessQueue()
        {
            // Waits for entries and never finishes, since nothing marks the queue complete.
            foreach (var logEntry in logQueue.GetConsumingEnumerable())
            {
                try
                {
                    // Checked before every write, so the file can pass 5 MB by at most one entry.
                    RotateLogIfNeeded();
                    await File.AppendAllTextAsync(logFilePath, logEntry + Environment.NewLine);
                }
                catch
                {
                }
            }
        }

        private static void RotateLogIfNeeded()
        {
            // That is 5,242,880 bytes; the current file is renamed to an archive stamped to the
            // second, and the next append starts a fresh file.
            if (File.Exists(logFilePath) && new FileInfo(logFilePath).Length > 5 * 1024 * 1024) // 5MB
            {
                var archivePath = System.IO.Path.Combine(logDirectory, $"QuarevelLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                File.Move(logFilePath, archivePath);

                // Archives are ranked by creation time, not by the timestamp in their names.
                var archives = new DirectoryInfo(logDirectory)
                    .GetFiles("QuarevelLog_*.txt")
                    .OrderByDescending(f => f.CreationTime)
                    .Skip(10); // Retain only last 10 logs

                foreach (var file in archives)
                    file.Delete();
            }
        }
    }
}
