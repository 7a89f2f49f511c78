/*
 * Runs the PC end of phone screen mirroring: it announces itself by UDP broadcast, accepts TCP
 * connections, authenticates each phone, then decrypts a stream of sealed packets and turns the
 * H.264 data inside into BGRA frames. Start opens the listener and starts the accept and beacon
 * threads, and AcceptLoop gives each connection its own Session thread. Only one session at a time
 * holds the phone slot (_phone and _phoneId), and it is read or changed only under _gate. Dispose
 * sets _stop and closes the sockets, so blocked accepts and reads throw and every loop ends.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MirrorDesk.Video;

namespace MirrorDesk.Net;

/// <summary>
/// Waiting while no session holds the slot; Connected once a phone has passed the proof check and
/// taken the slot.
/// </summary>
public enum MirrorState { Waiting, Connected }

public sealed class MirrorServer : IDisposable
{
    /// <summary>
    /// Phones listen for the beacon on UdpPort and connect back to TcpPort, which the beacon body
    /// carries.
    /// </summary>
    public const int TcpPort = 24871;
    public const int UdpPort = 24872;

    /// <summary>
    /// Values of the first byte inside an opened packet; TypeKey is only ever sent by this PC.
    /// </summary>
    private const int TypeConfig = 1;
    private const int TypeFrame = 2;
    private const int TypeSize  = 3;
    private const int TypeKey   = 4;       // a new key to remember for next time
    /// <summary>
    /// Caps the length prefix, so a bad prefix cannot make the receive buffer grow past 8 MiB.
    /// </summary>
    private const int MaxPacket = 8 * 1024 * 1024;

    private readonly Settings _s;
    public string PhoneName { get; private set; } = "";

    public MirrorState State { get; private set; } = MirrorState.Waiting;
    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }
    public double Fps { get; private set; }
    public double Mbps { get; private set; }
    public string? LastError { get; private set; }

    public event Action? StateChanged;
    /// <summary>
    /// Arguments are the BGRA pixels, width and height. The array is reused for every frame and
    /// replaced only when the size changes, so a handler that keeps it must copy it.
    /// </summary>
    public event Action<byte[], int, int>? FrameReady;

    private TcpListener? _listener;
    private UdpClient? _beacon;
    /// <summary>
    /// Volatile because the accept, beacon and session threads poll it while Dispose sets it from
    /// another thread.
    /// </summary>
    private volatile bool _stop;
    private readonly object _gate = new();
    private TcpClient? _phone;
    private string _phoneId = "";

    public MirrorServer(Settings s) { _s = s; }

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Any, TcpPort);
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "mirror-accept" }.Start();
        // A failed beacon is only logged; phones can still connect if they know the address.
        try
        {
            _beacon = new UdpClient { EnableBroadcast = true };
            new Thread(BeaconLoop) { IsBackground = true, Name = "mirror-beacon" }.Start();
        }
        catch (Exception e) { Log.Warn("beacon: " + e.Message); }
        Log.Info($"listening on tcp {TcpPort}");
    }

    /// <summary>
    /// Tells phones nearby that there is a PC to find, so nobody has to type an
    /// address. The announcement goes to the whole local network once a second.
    /// </summary>
    private void BeaconLoop()
    {
        while (!_stop)
        {
            try
            {
                // The body is rebuilt on each pass, so a changed device name goes out within a
                // second.
                var body = JsonSerializer.Serialize(new { id = "mirrordesk", v = 2, did = _s.DeviceId, name = _s.DeviceName, port = TcpPort });
                var data = Encoding.UTF8.GetBytes(body);
                foreach (var bcast in BroadcastAddresses())
                    try { _beacon!.Send(data, data.Length, new IPEndPoint(bcast, UdpPort)); } catch { }
            }
            catch (Exception e) when (!_stop) { Log.Warn("beacon: " + e.Message); }
            catch { return; }
            Thread.Sleep(1000);
        }
    }

    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        // limited broadcast too, then the broadcast address of each subnet
        yield return IPAddress.Broadcast;
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            foreach (var u in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses that have a mask have a subnet broadcast address.
                if (u.Address.AddressFamily != AddressFamily.InterNetwork || u.IPv4Mask is null) continue;
                var ip = u.Address.GetAddressBytes(); var mask = u.IPv4Mask.GetAddressBytes();
                for (int i = 0; i < 4; i++) ip[i] |= (byte)~mask[i];
                yield return new IPAddress(ip);
            }
        }
    }

    private void AcceptLoop()
    {
        while (!_stop)
        {
            TcpClient c;
            // While running, an accept error is retried after 100 ms. Once _stop is set, the
            // stopped listener's error ends the loop.
            try { c = _listener!.AcceptTcpClient(); }
            catch when (!_stop) { Thread.Sleep(100); continue; }
            catch { break; }
            // Every connection gets its own thread and finishes its handshake before the slot is
            // checked, so several handshakes can run at once.
            new Thread(() => Session(c)) { IsBackground = true, Name = "mirror-session" }.Start();
        }
    }

    // ----- session -------------------------------------------------------------

    private void Session(TcpClient c)
    {
        c.NoDelay = true;
        c.ReceiveBufferSize = 4 << 20;
        var ip = (c.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
        H264Decoder? dec = null;
        SessionCrypto? crypto = null;
        bool takenSlot = false;
        try
        {
            using var s = c.GetStream();
            // Ten seconds for each handshake line; the streaming phase lowers this to five.
            s.ReadTimeout = 10_000;

            // 1. hello, in the clear: name, id, screen, and how they authenticate
            using var hello = JsonDocument.Parse(ReadLine(s, 4096));
            var h = hello.RootElement;
            // A hello with no "v" counts as version 1 and gets the "update" reply.
            int v = h.TryGetProperty("v", out var hv) ? hv.GetInt32() : 1;
            if (v < 2)
            {
                 // the old app has no key exchange at all
                Reply(s, new { ok = false, reason = "update" });
                Log.Info($"phone at {ip}: old app version");
                return;
            }
            var name = Clean(Str(h, "name") ?? "Phone"); string phoneId = Clean(Str(h, "id") ?? "");
            // Int clamps each side to 16..4096 and falls back to 1920x1080 when a value is
            // missing.
            int pw = Int(h, "w", 1920), ph = Int(h, "h", 1080);
            bool keyAuth = Str(h, "auth") == "key";
            // A missing pub or nonce decodes to an empty array, which Derive rejects with a
            // CryptographicException that ends the session.
            var pub = Convert.FromBase64String(Str(h, "pub") ?? "");
            var pnonce = Convert.FromBase64String(Str(h, "nonce") ?? "");

            // An empty id never matches a stored phone, even one stored with an empty id.
            // The list is shared with other sessions and Forget, so it is only read or changed
            // under its own lock.
            PairedPhone? known;
            lock (_s.Phones) known = _s.Phones.FirstOrDefault(p => p.Id == phoneId && phoneId.Length > 0);
            string? secret;
            if (keyAuth)
            {
                // Null when no stored phone matched the id, or when the match's Key returns null.
                secret = known?.Key();
                if (secret is null)
                {
                    // the old key is gone (this PC was reinstalled, it was taken
                    // out of the list): it can still try to pair again with a code
                    Reply(s, new { ok = false, reason = "not paired" });
                    Log.Info($"phone '{name}' at {ip}: not paired with this PC (any more)");
                    return;
                }
            }
            else
            {
                // Pairing by code uses the current pair code as the secret fed into key
                // derivation.
                secret = _s.PairCode;
            }

            // Both ends mix the secret into their derived keys, so a different code or key gives
            // different keys and the proof check below fails.
            crypto = new SessionCrypto();
            crypto.Derive(pub, pnonce, secret);
            Reply(s, new { v = 2, did = _s.DeviceId, pub = Convert.ToBase64String(crypto.PublicKey), nonce = Convert.ToBase64String(crypto.Nonce) });

            // 2. prove they hold the secret
            using var pd = JsonDocument.Parse(ReadLine(s, 1024));
            var phoneProof = Convert.FromBase64String(Str(pd.RootElement, "proof") ?? "");
            if (!crypto.CheckProof("phone", phoneProof))
            {
                Reply(s, new { ok = false, reason = keyAuth ? "not paired" : "wrong code" });
                Log.Info($"phone '{name}' at {ip}: {(keyAuth ? "key did not match" : "wrong code")}");
                // The counter is shared by all sessions and counts only code attempts. The fifth
                // wrong code in total replaces the pair code.
                if (!keyAuth && Interlocked.Increment(ref _wrongCodes) >= 5)
                {
                    _wrongCodes = 0; _s.PairCode = Settings.NewCode(); _s.Save();
                    Log.Warn("5 wrong codes: made a new pair code");
                    StateChanged?.Invoke();
                }
                return;
            }

            // one phone at a time: bind first, so a rejected phone cannot end the
            // session of the one already watching
            lock (_gate)
            {
                if (_phone is not null)
                {
                    // the same phone coming back, say after its WiFi dropped: let
                    // this one in and close its old session, or it has to wait for
                    // that one to die on its own
                    if (phoneId.Length > 0 && phoneId == _phoneId)
                    {
                        // Closing the old socket makes that session's blocked read throw. Its
                        // finally then finds _phone is no longer its own client and leaves the
                        // state alone.
                        try { _phone.Dispose(); } catch { }
                        Log.Info($"phone '{name}' reconnected: closing its old session");
                    }
                    else { Reply(s, new { ok = false, reason = "busy" }); return; }
                }
                _phone = c;
                _phoneId = phoneId;
                takenSlot = true;
            }
            // The PC's proof goes out only after the slot is taken, so a "busy" phone never gets
            // one.
            Reply(s, new { ok = true, name = _s.DeviceName, proof = Convert.ToBase64String(crypto.Proof("pc")) });
            _wrongCodes = 0;

            // 3. a code gets traded for a key that lives in both, then the code is dead.
            //    The key goes out sealed with the session so a stranger in the middle
            //    never sees it.
            if (!keyAuth)
            {
                var key = RandomNumberGenerator.GetBytes(32);
                // A phone that sent no id is given 12 random lowercase hex characters.
                if (phoneId.Length == 0) phoneId = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
                known = new PairedPhone { Id = phoneId, Name = name, KeyProtected = PairedPhone.Protect(key), Since = DateTime.Now };
                lock (_s.Phones)
                {
                    // Removing first keeps a single entry per id when a phone pairs again.
                    _s.Phones.RemoveAll(p => p.Id == phoneId);
                    _s.Phones.Add(known);
                }
                // The code used here is replaced at once and saved below, so it cannot pair a
                // second phone.
                _s.PairCode = Settings.NewCode();
                // Layout: byte 0 type, bytes 1..8 left zero where packets carry a time stamp,
                // 9..40 the key, 41 on the ASCII id. A 12-character id gives 53 bytes, and sealing
                // adds a 16-byte tag.
                var plain = new byte[1 + 8 + 32 + phoneId.Length];
                plain[0] = TypeKey; key.CopyTo(plain, 9);
                Encoding.ASCII.GetBytes(phoneId).CopyTo(plain, 41);
                WriteSealed(s, crypto, plain);
                CryptographicOperations.ZeroMemory(key);
                Log.Info($"paired with phone '{name}'");
            }

            // Runs for both key logins and new pairings, refreshing the stored name and last-seen
            // time.
            if (known is not null) { known.Name = name; known.LastSeen = DateTime.Now; }
            _s.Save();
            // During streaming, a phone silent for five seconds times out the read, and the
            // IOException ends the session.
            s.ReadTimeout = 5000;
            PhoneName = name; VideoWidth = pw; VideoHeight = ph; LastError = null;
            Log.Info($"phone '{PhoneName}' connected from {ip}, {pw}x{ph}, encrypted");
            SetState(MirrorState.Connected);

            dec = NewDecoder(pw, ph);
            var len4 = new byte[4];
            var buf = new byte[1 << 20];
            var inner = new byte[1 << 20];
            byte[] bgra = Array.Empty<byte>();
            long frames = 0, bytes = 0;
            long t0 = Environment.TickCount64;

            // Called by the decoder for each picture. The size is clipped to the smaller of the
            // reported video size and the decoder surface, then rounded down to even for NV12's
            // 2x2 chroma; for example, 1081 becomes 1080.
            void StoreFrame(ReadOnlySpan<byte> nv12, int surfaceWidth, int surfaceHeight, int stride)
            {
                int w = Math.Min(VideoWidth, surfaceWidth), h2 = Math.Min(VideoHeight, surfaceHeight);
                w &= ~1; h2 &= ~1;
                if (bgra.Length != w * h2 * 4) bgra = new byte[w * h2 * 4];
                Nv12.ToBgra(nv12, stride, surfaceHeight, w, h2, bgra);
                FrameReady?.Invoke(bgra, w, h2);
                frames++;
            }
            dec.Frame += StoreFrame;

            while (!_stop)
            {
                // Each packet is a 4-byte big-endian length, then the sealed bytes. The smallest
                // valid length is 25: type 1, stamp 8, tag 16.
                ReadExact(s, len4, 4);
                int total = (int)BinaryPrimitives.ReadUInt32BigEndian(len4);
                if (total < 1 + 8 + 16 || total > MaxPacket) throw new InvalidDataException("bad packet size");
                // The buffer at least doubles when it grows, and inner is kept the same size.
                if (buf.Length < total) { buf = new byte[Math.Max(total, buf.Length * 2)]; inner = new byte[buf.Length]; }
                ReadExact(s, buf, total);

                int innerLen = total - 16;
                // Open numbers packets with its own counter, so they must be opened in arrival
                // order. A tag failure throws AuthenticationTagMismatchException, which the catch
                // below reports.
                crypto.Open(buf.AsSpan(0, total), inner.AsSpan(0, innerLen));
                // The count includes the 4-byte prefix, so the rate covers the bytes on the wire.
                bytes += total + 4;

                // inside the opened packet: type, capture time, payload
                byte type = inner[0];
                long stamp = BinaryPrimitives.ReadInt64BigEndian(inner.AsSpan(1));
                var data = inner.AsSpan(9, innerLen - 9);

                // Packets of any other type are read, counted and ignored.
                switch (type)
                {
                    case TypeFrame: case TypeConfig:
                        dec.Decode(data, stamp);
                        break;
                    case TypeSize:
                        if (data.Length >= 4)
                        {
                            // Two big-endian 16-bit values, width then height. The decoder is
                            // rebuilt at the new size, and the frame handler is moved to it.
                            VideoWidth = BinaryPrimitives.ReadUInt16BigEndian(data);
                            VideoHeight = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
                            dec.Frame -= StoreFrame;
                            dec.Dispose(); dec = NewDecoder(VideoWidth, VideoHeight);
                            dec.Frame += StoreFrame;
                            Log.Info($"size {VideoWidth}x{VideoHeight}");
                            StateChanged?.Invoke();
                        }
                        break;
                }

                long now = Environment.TickCount64;
                // Rates update about once a second. For example, 45 frames and 750,000 bytes in
                // 1500 ms give 30 fps and 750000*8/1000/1500 = 4 Mbps.
                if (now - t0 >= 1000)
                {
                    Fps = frames * 1000.0 / (now - t0);
                    Mbps = bytes * 8.0 / 1000.0 / (now - t0);
                    frames = 0; bytes = 0; t0 = now; StateChanged?.Invoke();
                }
            }
        }
        catch (Exception e) when (!_stop)
        {
            if (e is AuthenticationTagMismatchException)
            {
                LastError = "The connection was tampered with";
                Log.Warn($"phone at {ip}: a packet failed its check, closed");
            }
            else if (e is not EndOfStreamException && e is not IOException) LastError = e.Message;
            Log.Info($"phone at {ip}: {e.GetType().Name} {e.Message}");
        }
        catch { }
        finally
        {
            dec?.Dispose(); crypto?.Dispose();
            bool mine;
            // Only the session that still owns the slot frees it and returns to Waiting. A
            // rejected or replaced session leaves the current one untouched.
            lock (_gate) { mine = takenSlot && _phone == c; if (mine) _phone = null; }
            try { c.Dispose(); } catch { }
            if (mine)
            {
                Fps = 0; Mbps = 0;
                SetState(MirrorState.Waiting);
            }
        }
    }

    // ----- small wire helpers --------------------------------------------------

    private static string? Str(JsonElement e, string k)
        => e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Out-of-range numbers are clamped to 16..4096, not rejected; a missing or non-integer value
    /// gives d.
    /// </summary>
    private static int Int(JsonElement e, string k, int d)
        => e.TryGetProperty(k, out var p) && p.TryGetInt32(out var v) ? Math.Clamp(v, 16, 4096) : d;

    /// <summary>
    /// Shared by all sessions and changed through Interlocked.Increment.
    /// </summary>
    private int _wrongCodes;

    /// <summary>
    /// Writes the same framing Session reads: a big-endian length, then ciphertext followed by the
    /// tag.
    /// </summary>
    private static void WriteSealed(Stream s, SessionCrypto c, byte[] plain)
    {
        var body = c.Seal(plain);
        var len = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(len, (uint)body.Length);
        s.Write(len); s.Write(body); s.Flush();
    }

    /// <summary>Forget one paired phone. It can pair again with the current code.</summary>
    public void Forget(string phoneId)
    {
        // The list is locked because sessions read and change it on their own threads.
        lock (_s.Phones) _s.Phones.RemoveAll(p => p.Id == phoneId);
        _s.Save();
        StateChanged?.Invoke();
    }

    /// <summary>A decoder of at least 16 pixels on each side.</summary>
    private static H264Decoder NewDecoder(int w, int h)
        => new(Math.Max(16, w), Math.Max(16, h));

    /// <summary>
    /// Removes control characters, trims, and keeps at most 40 characters. A result that is empty
    /// becomes "Phone".
    /// </summary>
    private static string Clean(string s)
    {
        s = new string(s.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        return s.Length == 0 ? "Phone" : s[..Math.Min(40, s.Length)];
    }

    private void SetState(MirrorState st)
    {
        State = st;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Closing the socket makes the session's blocked read throw, and that session's finally resets
    /// the state.
    /// </summary>
    public void Disconnect()
    {
        TcpClient? c;
        lock (_gate) { c = _phone; }
        try { c?.Dispose(); } catch { }
    }

    private static void Reply(Stream s, object o)
    {
        // Each handshake message is one JSON line ending in "\n", the form ReadLine expects.
        var b = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o) + "\n");
        s.Write(b); s.Flush();
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the newline is taken from the stream. It also
    /// returns after max bytes even when no newline came.
    /// </summary>
    private static string ReadLine(Stream s, int max)
    {
        using var ms = new MemoryStream();
        while (ms.Length < max)
        {
            int b = s.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            if (b == '\n') break;
            ms.WriteByte((byte)b);
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked. A zero read means the peer closed,
    /// which becomes EndOfStreamException.
    /// </summary>
    private static void ReadExact(Stream s, byte[] buf, int len)
    {
        int got = 0;
        while (got < len)
        {
            int n = s.Read(buf, got, len - got);
            if (n <= 0) throw new EndOfStreamException();
            got += n;
        }
    }

    /// <summary>
    /// Setting _stop first makes the threads woken by the closed sockets exit instead of logging
    /// errors or retrying.
    /// </summary>
    public void Dispose()
    {
        _stop = true;
        try { _listener?.Stop(); } catch { }
        try { _beacon?.Dispose(); } catch { }
        Disconnect();
    }
}
