/*
 * Stores per-user string settings as key=value lines in a UTF-8 file. Get and Set both re-read the
 * whole file on every call, and Set rewrites all of it. I/O and permission errors are swallowed: a
 * failed read acts as an empty store and a failed write is simply lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace KioskInstaller
{
    /// <summary>
    /// Minimal per-user key-value store kept in settings.ini under LocalApplicationData.
    /// </summary>
    public static class AppSettings
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KioskInstaller", "settings.ini");

        public static string Get(string key)
        {
            string value;
            return Read().TryGetValue(key, out value) ? value : null;
        }

        public static void Set(string key, string value)
        {
            try
            {
                var settings = Read();
                // A null value is stored as an empty string, so a later Get returns "" rather than
                // null.
                settings[key] = value ?? "";
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, settings.Select(kv => kv.Key + "=" + kv.Value), Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static Dictionary<string, string> Read()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(FilePath)) return result;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    var i = line.IndexOf('=');
                    // A line without '=', or one that starts with '=', is skipped. Keys and values
                    // are trimmed, keys match case-insensitively, and a later duplicate key
                    // overwrites an earlier one.
                    if (i > 0) result[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }
    }
}
