/*
 * Settings are saved to and loaded from the test's data folder. The tests fall back from an
 * unreadable settings.json to its .bak, and when both are unreadable they keep a broken copy and
 * make a fresh identity. Log writes to the same folder.
 */
using Xunit;

namespace MirrorDesk.Tests;

public class SettingsTests : TestHome
{
    string SettingsFile => Path.Combine(Home, "settings.json");

    [Fact]
    public void SaveThenLoadKeepsIdentityAndPhones()
    {
        // One byte is set, so the key compared after the round trip through protection is not all
        // zeros.
        var key = new byte[32];
        key[0] = 7;
        var s = Settings.Load();
        s.DeviceName = "Desk";
        s.Phones.Add(new PairedPhone { Id = "phone-1", Name = "Pixel", KeyProtected = PairedPhone.Protect(key) });
        s.Save();

        var back = Settings.Load();
        Assert.Equal((s.DeviceId, "Desk", s.PairCode), (back.DeviceId, back.DeviceName, back.PairCode));
        Assert.Equal(Convert.ToBase64String(key), Assert.Single(back.Phones).Key());
    }

    [Fact]
    public void UnreadableFileFallsBackToTheBackup()
    {
        var s = Settings.Load();   // saves a fresh identity
        s.DeviceName = "Desk";
        s.Save();                  // the fresh one becomes .bak
        File.WriteAllText(SettingsFile, "{ not json");

        Assert.Equal(s.DeviceId, Settings.Load().DeviceId);
    }

    [Fact]
    public void BothUnreadableLeaveABrokenCopyAndAFreshIdentity()
    {
        File.WriteAllText(SettingsFile, "{ not json");
        // A backup holding only "null" parses but gives no settings, so it counts as unreadable
        // too.
        File.WriteAllText(SettingsFile + ".bak", "null");

        var fresh = Settings.Load();

        // The unreadable settings file is kept unchanged as exactly one settings.json.broken-*
        // copy.
        Assert.Equal("{ not json", File.ReadAllText(Assert.Single(Directory.GetFiles(Home, "settings.json.broken-*"))));
        // Loading again gives the same DeviceId, so the fresh identity was saved and not remade on
        // each load.
        Assert.Equal(fresh.DeviceId, Settings.Load().DeviceId);
    }

    [Fact]
    public void LogAppendsToTheDataFolder()
    {
        Log.Info("first");
        Log.Warn("second");

        var lines = File.ReadAllLines(Path.Combine(Settings.Dir, "mirrordesk.log"));
        // Each log line ends with the level tag, then the message, and lines appear in the order
        // they were written.
        Assert.EndsWith("INF first", lines[0]);
        Assert.EndsWith("WRN second", lines[1]);
    }
}
