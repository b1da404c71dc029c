/*
 * Appends timestamped exception reports and messages to one text file in the app data folder, for
 * synchronous and asynchronous callers alike. LogException and AppendAsync share one semaphore, so
 * entries from both paths are written one at a time. Each falls back to the console when taking
 * the lock or writing fails.
 */
using System.Text;

namespace EvnoNex.Helpers
{
    /// <summary>
    /// Appends crashes and messages to a log file in the app data folder. Never throws: it is called from catch blocks.
    /// </summary>
    public static class CrashLogger
    {
        private const string LOG_FILE_NAME = "crash_log.txt";
        /// <summary>
        /// A count of 1 lets one writer in at a time. Unlike a lock statement it can be awaited,
        /// which AppendAsync needs because it holds the lock across an await.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new(1, 1);

        public static string LogFilePath => Path.Combine(FileSystem.AppDataDirectory, LOG_FILE_NAME);

        public static void LogException(Exception ex, string context)
        {
            try
            {
                // Blocks the calling thread until any asynchronous write already in progress has
                // released the semaphore.
                _lock.Wait();
                try
                {
                    File.AppendAllText(LogFilePath, FormatException(ex, context));
                }
                finally
                {
                    _lock.Release();
                }
            }
            catch (Exception logEx)
            {
                Console.WriteLine($"CrashLogger failed: {logEx.Message}");
            }
        }

        public static Task LogExceptionAsync(Exception ex, string context) => AppendAsync(FormatException(ex, context));

        public static Task LogMessageAsync(string message, string context) =>
            AppendAsync($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}: {message}{Environment.NewLine}");

        private static async Task AppendAsync(string entry)
        {
            try
            {
                await _lock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await File.AppendAllTextAsync(LogFilePath, entry).ConfigureAwait(false);
                }
                finally
                {
                    _lock.Release();
                }
            }
            catch (Exception logEx)
            {
                Console.WriteLine($"CrashLogger failed: {logEx.Message}");
            }
        }

        private static string FormatException(Exception ex, string context)
        {
            var entry = new StringBuilder();
            entry.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}: {ex.GetType().FullName}: {ex.Message}");
            entry.AppendLine(ex.StackTrace);
            // Each inner exception adds one line with only its type and message; its stack trace
            // is left out.
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                entry.AppendLine($"  Inner: {inner.GetType().FullName}: {inner.Message}");
            return entry.ToString();
        }
    }
}
