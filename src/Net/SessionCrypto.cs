using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace MirrorDesk.Net;

/// <summary>
/// Secret for this connection, built from the pair code. The code itself never crosses
/// the wire: both ends feed it into the key agreement. A stranger watching the socket
/// sees a public key and random-looking frames, and any change to a packet fails
/// its authentication tag.
/// </summary>
public sealed class SessionCrypto : IDisposable
{
    private readonly ECDiffieHellman _ec = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private AesGcm? _rx, _tx;
    private ulong _rxCount, _txCount;
    private byte[] _confirm = Array.Empty<byte>();

    public byte[] Nonce { get; } = RandomNumberGenerator.GetBytes(16);
    public byte[] PublicKey
    {
        get
        {
            // Uncompressed point 0x04 || X || Y, 1 + 32 + 32 = 65 bytes.
            var q = _ec.ExportParameters(false).Q;     // P-256: 32 + 32 bytes
            var key = new byte[65];
            key[0] = 0x04;
            q.X!.CopyTo(key, 1);
            q.Y!.CopyTo(key, 33);
            return key;
        }
    }

    public void Derive(byte[] phonePub, byte[] phoneNonce, string code)
    {
        // Only uncompressed P-256 points and 16-byte nonces are accepted.
        if (phonePub.Length != 65 || phonePub[0] != 0x04 || phoneNonce.Length != 16) throw new CryptographicException("bad key");
        using var peer = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = { X = phonePub[1..33], Y = phonePub[33..65] },
        });
        var shared = _ec.DeriveRawSecretAgreement(peer.PublicKey);
        // Both ends must hash the same code. Otherwise the keys differ, and the proofs and every
        // packet fail.
        var salt = SHA256.HashData(Encoding.UTF8.GetBytes("mirrordesk-code:" + code));
        // Binds both public keys and nonces in a fixed order: phone first, then PC. The phone must
        // concatenate in the same order.
        var info = Concat(Encoding.ASCII.GetBytes("mirrordesk v2"), phonePub, phoneNonce, PublicKey, Nonce);
        // 96 bytes: 0-31 open phone packets, 32-63 seal packets to the phone, 64-95 key the
        // proofs.
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 96, salt, info);
        CryptographicOperations.ZeroMemory(shared);

        _rx = new AesGcm(keys.AsSpan(0, 32), tagSizeInBytes: 16);
        _tx = new AesGcm(keys.AsSpan(32, 32), tagSizeInBytes: 16);
        _confirm = keys[64..];
        CryptographicOperations.ZeroMemory(keys);
    }

    // ----- one-time proofs, so a wrong code is rejected before anything is mirrored

    public byte[] Proof(string who) => HMACSHA256.HashData(_confirm, Encoding.ASCII.GetBytes("proof:" + who));

    /// <summary>
    /// Runs in the same time wherever a mismatch is. A proof of the wrong length returns false.
    /// </summary>
    public bool CheckProof(string who, byte[] proof)
        => CryptographicOperations.FixedTimeEquals(Proof(who), proof);

    // ----- per packet ----------------------------------------------------------

    /// <summary>12 bytes: four zero, then the packet number. No randomness needed --
    /// the key is fresh for every connection, counting is what AES-GCM asks for.</summary>
    private static byte[] NonceFor(ulong n)
    {
        var b = new byte[12];
        // Bytes 0-3 stay zero, and the counter is big-endian in bytes 4-11.
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(4), n);
        return b;
    }

    public void Open(ReadOnlySpan<byte> sealedData, Span<byte> plain)
    {
        var tag = sealedData[^16..];
        // The counter advances even when Decrypt throws, so after a failure the stream cannot be
        // resumed.
        _rx!.Decrypt(NonceFor(_rxCount++), sealedData[..^16], tag, plain);
    }

    public byte[] Seal(ReadOnlySpan<byte> plain)
    {
        var nonce = NonceFor(_txCount++);
        // ciphertext first, then the 16-byte tag
        var cipher = new byte[plain.Length + 16];
        // The plain text length plus the 16-byte tag equals the array length.
        _tx!.Encrypt(nonce, plain, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length));
        return cipher;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var b = new byte[parts.Sum(p => p.Length)];
        int o = 0;
        foreach (var p in parts) { p.CopyTo(b, o); o += p.Length; }
        return b;
    }

    public void Dispose()
    {
        _ec.Dispose(); _rx?.Dispose(); _tx?.Dispose();
        CryptographicOperations.ZeroMemory(_confirm);
    }
}
