using MirrorDesk.Net;
using Xunit;

// MIRRORDESK_HOME is process-wide and the server's ports are fixed: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MirrorDesk.Tests;

/// <summary>Gives each test a fresh data folder through MIRRORDESK_HOME.</summary>
public abstract class TestHome : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("mirrordesk-").FullName;

    protected TestHome() => Environment.SetEnvironmentVariable("MIRRORDESK_HOME", Home);

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("MIRRORDESK_HOME", null);
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}

/// <summary>MirrorServer started as the program starts it, on settings loaded from the data folder.</summary>
public abstract class ServerTest : TestHome
{
    protected readonly Settings Settings;
    protected readonly MirrorServer Server;

    protected ServerTest()
    {
        Settings = Settings.Load();
        Server = new MirrorServer(Settings);
        Server.Start();
    }

    /// <summary>Set once the server reports a connected phone, which it does after saving.</summary>
    protected ManualResetEventSlim Connected()
    {
        var connected = new ManualResetEventSlim();
        Server.StateChanged += () => { if (Server.State == MirrorState.Connected) connected.Set(); };
        return connected;
    }

    public override void Dispose()
    {
        Server.Dispose();
        base.Dispose();
    }
}
