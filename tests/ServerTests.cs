/*
 * These tests run a MirrorServer that the ServerTest base starts on a fresh data folder, and play
 * the phone's side over the UDP beacon and TCP. They cover pairing with the code, logging in with
 * a stored key, forgetting a phone, replacing a session and disconnecting. RefusalTests covers the
 * answers that turn a phone away. Holds parks each connected session in the server's StateChanged
 * handler, so a session keeps the slot while the test probes it. Results are checked against
 * Settings.Load, which shows what actually reached the disk.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MirrorDesk.Net;
using Xunit;

namespace MirrorDesk.Tests;

public class ServerTests : ServerTest
{
    [Fact]
    public void BeaconAnnouncesThePcAndFollowsItsName()
    {
        // The 3000 ms receive timeout makes Receive throw if no beacon arrives, instead of hanging
        // the test.
        using var listener = new UdpClient(MirrorServer.UdpPort);
        listener.Client.ReceiveTimeout = 3000;
        JsonElement Next()
        {
            IPEndPoint? from = null;
            return JsonDocument.Parse(listener.Receive(ref from)).RootElement;
        }

        var beacon = Next();
        Assert.Equal("mirrordesk", beacon.GetProperty("id").GetString());
        Assert.Equal(2, beacon.GetProperty("v").GetInt32());
        Assert.Equal(Settings.DeviceId, beacon.GetProperty("did").GetString());
        Assert.Equal(Settings.DeviceName, beacon.GetProperty("name").GetString());
        Assert.Equal(MirrorServer.TcpPort, beacon.GetProperty("port").GetInt32());

        // Renaming the server's own Settings object must reach the beacon without a restart.
        // Beacons already sent can still carry the old name, so the loop keeps reading for up to 5
        // s.
        Settings.DeviceName = "Renamed PC";
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Next().GetProperty("name").GetString() != "Renamed PC")
            Assert.True(DateTime.UtcNow < deadline, "the new name never showed in a beacon");
    }

    [Fact]
    public void PairsWithTheCodeThenRetiresIt()
    {
        var code = Settings.PairCode;
        // The handler is registered before the phone connects, so the Connected event cannot be
        // missed.
        var connected = Connected();
        byte[] key;
        using (var phone = Phone.Connect())
        {
            Assert.Equal(Settings.DeviceId, phone.Hello("phone-1", code).GetProperty("did").GetString());
            var answer = phone.Prove();
            Assert.True(answer.GetProperty("ok").GetBoolean());
            Assert.Equal(phone.Proof("pc"), answer.GetProperty("proof").GetBytesFromBase64());

            // As read here, the sealed packet starts with type byte 4. Bytes 9 to 40 are the
            // 32-byte key, and the rest is the phone id in ASCII, so "phone-1" gives a 48-byte
            // packet.
            var packet = phone.ReadSealed();
            Assert.Equal(4, packet[0]);
            key = packet[9..41];
            Assert.Equal("phone-1", Encoding.ASCII.GetString(packet[41..]));
            // The wait stays inside the using block, so the phone is still connected while the
            // server finishes and reports Connected.
            Assert.True(connected.Wait(5000));
        }

        // Reloading from disk proves that the server saved the phone, its key and a new pair code
        // before reporting Connected.
        var saved = Settings.Load();
        var paired = Assert.Single(saved.Phones);
        Assert.Equal("phone-1", paired.Id);
        Assert.Equal(Convert.ToBase64String(key), paired.Key());
        Assert.NotEqual(code, saved.PairCode);

        // The retired code is refused for any phone, here a different id.
        using var again = Phone.Connect();
        again.Hello("phone-2", code);
        Assert.Equal("wrong code", again.Prove().GetProperty("reason").GetString());
    }

    [Fact]
    public void PairedPhoneLogsInWithItsKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var before = new DateTime(2025, 1, 1);
        // The phone is stored with an old name and a fixed past time, so the login's updates to
        // LastSeen and Name show after reloading.
        Settings.Phones.Add(new PairedPhone { Id = "phone-1", Name = "Old name", KeyProtected = PairedPhone.Protect(key), Since = before, LastSeen = before });
        Settings.Save();
        var connected = Connected();

        using var phone = Phone.Connect();
        phone.Hello("phone-1", Convert.ToBase64String(key), auth: "key");
        var answer = phone.Prove();
        Assert.True(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(phone.Proof("pc"), answer.GetProperty("proof").GetBytesFromBase64());
        Assert.True(connected.Wait(5000));

        var paired = Assert.Single(Settings.Load().Phones);
        Assert.True(paired.LastSeen > before);
        // Logging in replaces the stored name with the one the phone sends.
        Assert.Equal("Test phone", paired.Name);
    }

    [Fact]
    public void ForgetRemovesThePhone()
    {
        AddPhone("phone-1");
        bool changed = false;
        // The handler is attached before Forget, so the change it raises is seen.
        Server.StateChanged += () => changed = true;

        Server.Forget("phone-1");

        Assert.Empty(Settings.Load().Phones);
        Assert.True(changed);
    }

    [Fact]
    public void ComingBackReplacesTheOldSession()
    {
        // Holds must exist before the logins, so that each session parks in the slot instead of
        // running on.
        using var holds = new Holds(Server);
        var key = AddPhone("phone-1");
        using var first = LogIn("phone-1", key);
        var firstHeld = holds.Next();
        using var second = LogIn("phone-1", key);
        holds.Next();

        // The server closes the first phone's stream once the second session takes over.
        Assert.Throws<EndOfStreamException>(() => first.Read());
        // The old session ending leaves the slot to the new one.
        firstHeld.End();
        // The second session still holds the slot, so a pairing attempt gets "busy".
        using var third = Phone.Connect();
        third.Hello("phone-3", Settings.PairCode);
        Assert.Equal("busy", third.Prove().GetProperty("reason").GetString());
    }

    [Fact]
    public void DisconnectClosesThePhoneInTheSlot()
    {
        using var holds = new Holds(Server);
        using var phone = LogIn("phone-1", AddPhone("phone-1"));
        var held = holds.Next();
        var waiting = new ManualResetEventSlim();
        Server.StateChanged += () => { if (Server.State == MirrorState.Waiting) waiting.Set(); };

        // Disconnect closes the phone's stream. The parked session thread is then released and
        // joined, after which the server must have gone back to Waiting.
        Server.Disconnect();

        Assert.Throws<EndOfStreamException>(() => phone.Read());
        held.End();
        Assert.True(waiting.IsSet);
        Assert.Equal(MirrorState.Waiting, Server.State);
    }
}

public class RefusalTests : ServerTest
{
    [Fact]
    public void OldAppIsToldToUpdate()
    {
        using var phone = Phone.Connect();
        // This message has no hello fields, only a name, and it gets ok false with reason
        // "update".
        phone.Send(new { name = "Old phone" });
        var answer = phone.Read();
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("update", answer.GetProperty("reason").GetString());
    }

    [Fact]
    public void FifthWrongCodeMakesANewCode()
    {
        var code = Settings.PairCode;
        // The wrong code is chosen so that it always differs from the real one.
        var wrong = code == "000000" ? "111111" : "000000";
        var changed = new ManualResetEventSlim();
        Server.StateChanged += changed.Set;

        for (int i = 1; i <= 5; i++)
        {
            // Before the fifth try, four wrong codes must not have renewed the code within 300 ms.
            if (i == 5) Assert.False(changed.Wait(300), "the code was renewed before the fifth wrong one");
            using var phone = Phone.Connect();
            phone.Hello("phone-1", wrong);
            Assert.Equal("wrong code", phone.Prove().GetProperty("reason").GetString());
        }

        // After the fifth wrong code, a new code is announced through StateChanged, differs from
        // the old one and is saved.
        Assert.True(changed.Wait(5000));
        Assert.NotEqual(code, Settings.PairCode);
        Assert.Equal(Settings.PairCode, Settings.Load().PairCode);
    }

    [Fact]
    public void SecondPhoneIsBusy()
    {
        using var holds = new Holds(Server);
        using var first = LogIn("phone-1", AddPhone("phone-1"));
        holds.Next();
        var code = Settings.PairCode;

        using var second = Phone.Connect();
        second.Hello("phone-2", code);
        Assert.Equal("busy", second.Prove().GetProperty("reason").GetString());

        // A busy refusal leaves both the pair code and the stored phones as they were.
        var saved = Settings.Load();
        Assert.Equal(code, saved.PairCode);
        Assert.Equal("phone-1", Assert.Single(saved.Phones).Id);
    }

    [Fact]
    public void WrongKeyIsNotPairedAndNeverRenewsTheCode()
    {
        AddPhone("phone-1");
        var code = Settings.PairCode;

        // Five logins with a key other than the stored one, as many as the wrong-code limit, must
        // not renew the code.
        for (int i = 0; i < 5; i++)
        {
            using var phone = Phone.Connect();
            phone.Hello("phone-1", Convert.ToBase64String(new byte[32]), auth: "key");
            Assert.Equal("not paired", phone.Prove().GetProperty("reason").GetString());
            // Read to the end, so the session is over before the code is looked at.
            Assert.Throws<EndOfStreamException>(() => phone.Read());
        }

        Assert.Equal(code, Settings.PairCode);
    }

    [Fact]
    public void UnknownKeyIsNotPaired()
    {
        using var phone = Phone.Connect();
        // An unknown id is refused in the answer to the hello itself, before any proof. A known id
        // with a wrong key is refused only at Prove.
        var answer = phone.Hello("stranger", Convert.ToBase64String(new byte[32]), auth: "key");
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("not paired", answer.GetProperty("reason").GetString());
    }
}
