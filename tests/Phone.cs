/*
 * Plays the phone against a running MirrorServer in tests, sending newline-ended JSON over TCP and
 * reading JSON lines or length-prefixed sealed packets back. Hello must come first: its reply
 * carries the PC's key and nonce, from which Derive builds the AES-GCM keys and proof key that
 * Prove, Seal, Open and ReadSealed need. Each direction keeps its own counter as the nonce, so
 * packets must be opened in the order they were sealed.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MirrorDesk.Net;

namespace MirrorDesk.Tests;

/// <summary>
/// The phone's side of the wire protocol, as MirrorServer.cs and SessionCrypto.cs define it:
/// the hello line, the P-256 key agreement, the proofs and sealed packets.
/// </summary>
sealed class Phone : IDisposable
{
    readonly ECDiffieHellman _ec = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    AesGcm? _tx, _rx;
    byte[] _confirm = [];
    ulong _txCount, _rxCount;
    TcpClient? _tcp;
    Stream? _s;

    public byte[] PublicKey
    {
        get
        {
            var q = _ec.ExportParameters(false).Q;
            // Uncompressed point of 65 bytes: 0x04, then 32-byte X and Y, the layout Derive slices
            // pcPub by.
            return [0x04, .. q.X!, .. q.Y!];
        }
    }

    public byte[] Nonce { get; } = RandomNumberGenerator.GetBytes(16);

    /// <summary>The same HKDF as the PC, with the phone's keys first in the info.</summary>
    public void Derive(byte[] pcPub, byte[] pcNonce, string secret)
    {
        using var peer = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = { X = pcPub[1..33], Y = pcPub[33..65] },
        });
        var shared = _ec.DeriveRawSecretAgreement(peer.PublicKey);
        var salt = SHA256.HashData(Encoding.UTF8.GetBytes("mirrordesk-code:" + secret));
        byte[] info = [.. "mirrordesk v2"u8, .. PublicKey, .. Nonce, .. pcPub, .. pcNonce];
        // The 96 bytes split into two 32-byte AES keys and a 32-byte key for the proofs.
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 96, salt, info);
        _tx = new AesGcm(keys.AsSpan(0, 32), 16);   // what the PC opens
        _rx = new AesGcm(keys.AsSpan(32, 32), 16);  // what the PC seals
        _confirm = keys[64..];
    }

    public byte[] Proof(string who) => HMACSHA256.HashData(_confirm, Encoding.ASCII.GetBytes("proof:" + who));

    public byte[] Seal(byte[] plain)
    {
        var body = new byte[plain.Length + 16];
        // Cipher text, then the 16-byte tag; the first packet uses counter zero.
        _tx!.Encrypt(NonceFor(_txCount++), plain, body.AsSpan(0, plain.Length), body.AsSpan(plain.Length));
        return body;
    }

    public byte[] Open(byte[] body)
    {
        var plain = new byte[body.Length - 16];
        // The counter advances before decryption, so it moves on even when Decrypt throws.
        _rx!.Decrypt(NonceFor(_rxCount++), body.AsSpan(0, plain.Length), body.AsSpan(plain.Length), plain);
        return plain;
    }

    static byte[] NonceFor(ulong n)
    {
        var b = new byte[12];
        // The counter fills the last 8 bytes big-endian and the first 4 stay zero; counter 1 ends
        // in 01.
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(4), n);
        return b;
    }

    // ----- over TCP to MirrorServer

    public static Phone Connect()
    {
        var tcp = new TcpClient("127.0.0.1", MirrorServer.TcpPort);
        var s = tcp.GetStream();
        // A silent server then fails the test after 10 seconds instead of hanging it.
        s.ReadTimeout = 10_000;
        return new Phone { _tcp = tcp, _s = s };
    }

    /// <summary>Sends the hello and, when the PC answers with its key, derives from the secret.</summary>
    public JsonElement Hello(string id, string secret, string auth = "code")
    {
        Send(new { v = 2, name = "Test phone", id, w = 1080, h = 2400, auth, pub = Convert.ToBase64String(PublicKey), nonce = Convert.ToBase64String(Nonce) });
        var reply = Read();
        // A reply without "pub" leaves the keys unset, so only the JSON is returned.
        if (reply.TryGetProperty("pub", out var pub))
            Derive(pub.GetBytesFromBase64(), reply.GetProperty("nonce").GetBytesFromBase64(), secret);
        return reply;
    }

    /// <summary>Sends the phone's proof and returns the PC's answer.</summary>
    public JsonElement Prove()
    {
        Send(new { proof = Convert.ToBase64String(Proof("phone")) });
        return Read();
    }

    public void Send(object o) { _s!.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o) + "\n")); _s.Flush(); }

    public JsonElement Read()
    {
        var line = new MemoryStream();
        // Reads byte by byte so nothing after the newline is taken, leaving later sealed packets
        // for ReadSealed.
        for (int b; (b = _s!.ReadByte()) != '\n';)
        {
            if (b < 0) throw new EndOfStreamException();
            line.WriteByte((byte)b);
        }
        return JsonDocument.Parse(line.ToArray()).RootElement;
    }

    public byte[] ReadSealed()
    {
        var len = new byte[4];
        _s!.ReadExactly(len);
        // Each packet is a 4-byte big-endian length, then that many bytes of body.
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(len)];
        _s.ReadExactly(body);
        return Open(body);
    }

    public void Dispose()
    {
        _tcp?.Dispose(); _ec.Dispose(); _tx?.Dispose(); _rx?.Dispose();
    }
}
