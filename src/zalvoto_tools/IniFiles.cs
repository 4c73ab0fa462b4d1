/*
 * Keeps settings as "key=value" lines under "[section]" headers in config.ini beside the program.
 * Every read or write rereads the whole file and locates the key's line with Find, and every write
 * rewrites the whole file. One static lock covers each read and each read-modify-write, so threads
 * in this process never see a half-applied update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace zalvoto_tools
{
    /// <summary>
    /// 读写程序目录下的配置文件 config.ini（[节] 键=值）
    /// </summary>
    public static class IniFiles
    {
        private static readonly string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
        private static readonly object locker = new object();

        public static string ReadString(string section, string key, string def)
        {
            lock (locker)
            {
                List<string> lines = ReadLines();
                int i = Find(lines, section, key);
                // A missing key gives def; otherwise the value is everything after the first '=',
                // trimmed, so "a = b=c" reads as "b=c".
                return i < 0 ? def : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
            }
        }

        public static bool ReadBool(string section, string key, bool def)
        {
            // The default is passed through as "1" or "0"; only "1" or "true", in any case, count
            // as true, so "yes" reads as false.
            string value = ReadString(section, key, def ? "1" : "0").ToLower();
            return value == "1" || value == "true";
        }

        public static void WriteString(string section, string key, string value)
        {
            lock (locker)
            {
                List<string> lines = ReadLines();
                int i = Find(lines, section, key);
                if (i >= 0)
                    lines[i] = key + "=" + value;
                else
                {
                    // When the key is absent, the section header is found case-insensitively or
                    // appended at the end of the file, and the new line goes right after the
                    // header as the section's first key.
                    int s = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                    if (s < 0)
                    {
                        lines.Add("[" + section + "]");
                        s = lines.Count - 1;
                    }
                    lines.Insert(s + 1, key + "=" + value);
                }
                // The file is written as UTF-8 without a byte-order mark; ReadLines decodes it as
                // UTF-8 either way.
                File.WriteAllLines(FileName, lines, new UTF8Encoding(false));
            }
        }

        private static List<string> ReadLines()
        {
            return File.Exists(FileName) ? new List<string>(File.ReadAllLines(FileName, Encoding.UTF8)) : new List<string>();
        }

        //返回节中键所在的行，没有则返回-1
        private static int Find(List<string> lines, string section, string key)
        {
            // Lines before the first header belong to section "". Lines that start with '=' or
            // have no '=' are skipped, and the first case-insensitive key match in the section
            // wins.
            string current = "";
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2);
                else if (current.Equals(section, StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') > 0
                    && line.Substring(0, line.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
