/*
 * Writes leveled log lines to one file per program. Each call formats the message, prefixes the
 * local time to the millisecond and the level, and appends the line under a lock. The lock keeps
 * lines from threads of this process from interleaving.
 */
using System;
using System.IO;
using System.Reflection;

namespace Utils {
    /// <summary>
    /// Appends timestamped lines to "&lt;program&gt;.log" in the program's folder under the user's
    /// application data, beside its config.
    /// </summary>
    public static class Logger {
        static readonly object syncRoot = new object();
        static readonly string name = Assembly.GetEntryAssembly().GetName().Name;
        /// <summary>
        /// Static initialization creates the folder once, so Write can append without checking that
        /// it exists.
        /// </summary>
        static readonly string folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name)).FullName;

        public static void Trace(string format, params object[] args) {
            Write("TRACE", format, args);
        }

        public static void Warn(string format, params object[] args) {
            Write("WARN", format, args);
        }

        public static void Error(string format, params object[] args) {
            Write("ERROR", format, args);
        }

        static void Write(string level, string format, object[] args) {
            // Warn("{0} left", 3) ends its line with "WARN 3 left". A message always goes through
            // String.Format, even with no args, so literal braces in it must be doubled.
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, String.Format(format, args));
            lock (syncRoot) {
                File.AppendAllText(Path.Combine(folder, name + ".log"), line + Environment.NewLine);
            }
        }
    }
}
