/*
 * Appends one timestamped line per call, in the form "yyyy-MM-dd HH:mm:ss source text", to
 * logs.txt in the application base directory. A static lock serializes the appends so that
 * concurrent callers in the process don't interleave their lines.
 */
using System;
using System.IO;

namespace zalvoto_tools
{
    /// <summary>
    /// 写入程序目录下的日志文件 logs.txt
    /// </summary>
    public static class FileLogs
    {
        private static readonly object locker = new object();

        public static void WriteLog(string source, string text)
        {
            lock (locker)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + source + " " + text + Environment.NewLine);
            }
        }
    }
}
