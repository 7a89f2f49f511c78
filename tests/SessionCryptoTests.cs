/*
 * SessionCrypto is checked against the test's Phone. Each side derives keys from the other's
 * public key and nonce plus the shared code, after which the PC opens phone-sealed packets and
 * checks proofs.
 */
using System.Security.Cryptography;
using MirrorDesk.Net;
using Xunit;

namespace MirrorDesk.Tests;

public class SessionCryptoTests
{
    [Fact]
    public void OpensPhonePacketsInOrderAndRefusesAnAlteredOne()
    {
        using var pc = new SessionCrypto();
        using var phone = new Phone();
        pc.Derive(phone.PublicKey, phone.Nonce, "482913");
        phone.Derive(pc.PublicKey, pc.Nonce, "482913");

        byte[] frame = [2, 0, 0, 0, 0, 0, 0, 0, 1, 0xAA, 0xBB];
        var plain = new byte[frame.Length];
        pc.Open(phone.Seal(frame), plain);
        Assert.Equal(frame, plain);

        var altered = phone.Seal(frame);
        // Flipping one bit of byte 9 of the sealed packet must fail the tag check.
        altered[9] ^= 1;
        Assert.Throws<AuthenticationTagMismatchException>(() => pc.Open(altered, plain));
    }

    [Fact]
    public void RefusesBadKeysNoncesAndProofs()
    {
        using var pc = new SessionCrypto();
        using var phone = new Phone();
        // A public key cut to 64 bytes and a nonce cut to 15 bytes are refused with an exception.
        Assert.Throws<CryptographicException>(() => pc.Derive(phone.PublicKey[..64], phone.Nonce, "482913"));
        Assert.Throws<CryptographicException>(() => pc.Derive(phone.PublicKey, phone.Nonce[..15], "482913"));

        pc.Derive(phone.PublicKey, phone.Nonce, "482913");
        phone.Derive(pc.PublicKey, pc.Nonce, "482913");
        Assert.True(pc.CheckProof("phone", phone.Proof("phone")));
        // A proof cut to 31 bytes gives false rather than throwing.
        Assert.False(pc.CheckProof("phone", phone.Proof("phone")[..31]));
    }
}
