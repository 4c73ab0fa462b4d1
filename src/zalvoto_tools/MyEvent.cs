/*
 * Writes the text as a Warning entry in the Windows event log, under the event source named by
 * source.
 */
using System.Diagnostics;

namespace zalvoto_tools
{
    /// <summary>
    /// 写入 Windows 事件日志
    /// </summary>
    public static class MyEvent
    {
        public static void Warning(string source, string text)
        {
            EventLog.WriteEntry(source, text, EventLogEntryType.Warning);
        }
    }
}
