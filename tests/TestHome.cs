using System.Collections.Concurrent;
using System.Security.Cryptography;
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

    /// <summary>Remembers a paired phone with a new key, and returns the key as the phone holds it.</summary>
    protected string AddPhone(string id)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        Settings.Phones.Add(new PairedPhone { Id = id, KeyProtected = PairedPhone.Protect(key) });
        Settings.Save();
        return Convert.ToBase64String(key);
    }

    /// <summary>A phone logged in with its key and told "ok".</summary>
    private protected static Phone LogIn(string id, string key)
    {
        var phone = Phone.Connect();
        phone.Hello(id, key, auth: "key");
        Assert.True(phone.Prove().GetProperty("ok").GetBoolean());
        return phone;
    }

    public override void Dispose()
    {
        Server.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// Keeps connected sessions in the slot, as streaming phones would. The server raises StateChanged
/// with Connected on the session's own thread once the slot is taken, before it builds the
/// decoder; the handler waits there until that session is let go.
/// </summary>
sealed class Holds : IDisposable
{
    readonly BlockingCollection<Held> _new = new();
    readonly ConcurrentBag<Held> _all = new();

    public Holds(MirrorServer server) => server.StateChanged += () =>
    {
        if (server.State != MirrorState.Connected) return;
        var held = new Held(Thread.CurrentThread);
        _all.Add(held); _new.Add(held);
        held.Go.Wait(30_000);   // longer than a phone waits for a read
    };

    /// <summary>The next session to take the slot.</summary>
    public Held Next()
    {
        Assert.True(_new.TryTake(out var held, 5000), "no session took the slot");
        return held;
    }

    // Lets every session go, so none outlives its test.
    public void Dispose() { foreach (var held in _all) held.Go.Set(); }
}

sealed class Held(Thread thread)
{
    public readonly ManualResetEventSlim Go = new();

    /// <summary>Lets the session go on and waits for it to end (off Windows, at the decoder).</summary>
    public void End()
    {
        Go.Set();
        Assert.True(thread.Join(5000), "the session did not end");
    }
}
