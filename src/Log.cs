/*
 * Appends timestamped INF or WRN lines to a log file in the data directory, and one lock keeps
 * lines from concurrent callers from interleaving.
 */
namespace MirrorDesk;

/// <summary>
/// 诊断日志：追加写到数据目录（<see cref="Settings.Dir"/>）下的 mirrordesk.log。
/// <para>
/// 失败静默：日志写不进去（磁盘满、权限）绝不影响主路径。
/// </para>
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    /// <summary>
    /// The path is recomputed on every write, so each write reads Settings.Dir again and creates
    /// that directory if it is missing.
    /// </summary>
    private static string PathNow => Path.Combine(Settings.Dir, "mirrordesk.log");

    public static void Info(string m) => Write("INF", m);
    public static void Warn(string m) => Write("WRN", m);

    private static void Write(string lvl, string m)
    {
        lock (Gate)
        {
            try { File.AppendAllText(PathNow, $"{DateTime.Now:HH:mm:ss.fff} {lvl} {m}{Environment.NewLine}"); }
            catch { /* 日志不能拖垮进程 */ }
        }
    }
}
