/*
 * Registers or removes this executable under the current user's Run key, so Windows starts it with
 * --tray at sign-in; any failure is ignored.
 */
using Microsoft.Win32;

namespace MirrorDesk;

/// <summary>
/// 开机自启：写/删 HKCU\...\Run 里的值。HKCU 不需要提权。
/// 写进去的命令带 <c>--tray</c>，这样开机自启时不弹主窗、直接进托盘。
/// </summary>
internal static class AutoStart
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool on)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(Key, writable: true);
            if (run == null) return;
            var exe = Environment.ProcessPath;
            // When on is true but the process path is null, control falls to the else branch and
            // the entry is removed instead.
            if (on && exe != null) run.SetValue("MirrorDesk", "\"" + exe + "\" --tray");
            else run.DeleteValue("MirrorDesk", throwOnMissingValue: false);
        }
        catch { /* 某些管控机器禁止写 Run 键，静默跳过 */ }
    }
}
