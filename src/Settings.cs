/*
 * Stores the device identity, pairing code, paired phones and preferences as indented JSON in the
 * data directory. Load tries settings.json, then its .bak copy, and if neither can be read it
 * starts fresh with a new identity. Save writes a temporary file, copies the current file to .bak,
 * then moves the temporary file into place. Phone keys are kept only in DPAPI-protected form and
 * are unwrapped on each call to PairedPhone.Key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MirrorDesk;

/// <summary>
/// 一张已配对的手机。钥是 DPAPI 包着的，明文不落盘 —— 整个 settings.json 可能被传来传去。
/// </summary>
public sealed class PairedPhone
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>经 DPAPI（当前用户）保护后的手机密钥，Base64。</summary>
    public string KeyProtected { get; set; } = "";
    public DateTime Since { get; set; }
    public DateTime LastSeen { get; set; }

    private static readonly byte[] Entropy = "mirrordesk-phone-key"u8.ToArray();

    /// <summary>
    /// Reverses Protect: it Base64-decodes the stored value, unprotects it for the current user
    /// with the same entropy, and returns the raw key as Base64, or null on any failure.
    /// </summary>
    public string? Key()
    {
        try { return Convert.ToBase64String(ProtectedData.Unprotect(Convert.FromBase64String(KeyProtected), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return null; } // 换了这块磁盘/这张 Windows 账户，这把钥就解不开 —— 那正是我们要的。
    }

    public static string Protect(byte[] key) =>
        Convert.ToBase64String(ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser));
}

/// <summary>MirrorDesk 的本地设置和身份，存成用户目录下的一个 JSON 文件，不依赖任何库。</summary>
public sealed class Settings
{
    /// <summary>
    /// Six random bytes give 12 lowercase hex characters; a new value appears only when the JSON
    /// lacks this field or a fresh instance is created.
    /// </summary>
    public string DeviceId { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    public string DeviceName { get; set; } = Environment.MachineName;
    /// <summary>CSPRNG 掷码。不能用 new Random() 种子化：同一秒开机的多台设备会拿到同样的“随机”码。</summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    /// <summary>
    /// The value is drawn from 0 to 999999 and zero-padded by D6, so 42 becomes 000042 and the code
    /// is always six digits.
    /// </summary>
    public string PairCode { get; set; } = NewCode();
    public List<PairedPhone> Phones { get; set; } = new();
    public bool StartWithWindows { get; set; } = true;
    public bool KeepOnTop { get; set; }

    /// <summary>截图保存目录。空字符串表示未设置（用“图片\MirrorDesk”）。</summary>
    public string SaveFolder { get; set; } = "";

    /// <summary>
    /// 数据目录：优先取环境变量 <c>MIRRORDESK_HOME</c>，否则为 %LOCALAPPDATA%\MirrorDesk；不存在时创建。
    /// </summary>
    public static string Dir
    {
        get
        {
            var d = Environment.GetEnvironmentVariable("MIRRORDESK_HOME")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MirrorDesk");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static Settings Load()
    {
        string path = Path.Combine(Dir, "settings.json");
        foreach (var p in new[] { path, path + ".bak" })
        {
            // A file that deserializes to null, such as the JSON literal null, is skipped like a
            // missing one, so the .bak copy still gets its turn.
            try { if (File.Exists(p) && JsonSerializer.Deserialize<Settings>(File.ReadAllText(p)) is { } loaded) return loaded; }
            catch (Exception ex) { Log.Warn($"{Path.GetFileName(p)} unreadable: {ex.Message}"); }
        }
        // 两份都坏：留一份 .broken，从头来。身份换了，所有配对也就作废。
        try { if (File.Exists(path)) File.Move(path, $"{path}.broken-{DateTime.Now:yyyyMMdd-HHmmss}", overwrite: true); } catch { }
        // The fresh instance takes a new DeviceId and PairCode from the initializers and is saved
        // at once, so the next Load reads the same identity back.
        var fresh = new Settings();
        fresh.Save();
        return fresh;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public void Save()
    {
        string path = Path.Combine(Dir, "settings.json");
        // 会话线程也会保存：同一把锁让列表在序列化时不被改动，也让两次保存不同时写同一个 .tmp。
        lock (Phones)
        {
            // 写临时文件再原子替换：掉电或杀进程发生在写到一半时，旧文件原样留着，而不是一个空/截断的文件让所有配对悄悄作废。
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
            // The backup copy is best-effort; if it fails, the new file still replaces the old
            // one.
            try { if (File.Exists(path)) File.Copy(path, path + ".bak", overwrite: true); } catch { }
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }
}
