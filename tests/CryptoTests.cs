/*
 * Unit tests of the signing and sealing helpers that need no service. They check that
 * ClientSignature accepts a header it made only for the same method, target and body within a
 * 300-second skew, and rejects malformed headers without throwing. They check that SealedBox
 * round-trips a message at a fixed size overhead and refuses other keys and short boxes. They
 * check that EnvelopeVerifier reports which check refused an envelope, and how its file and
 * profile hashes compare.
 */
using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace AmeisenBotX.Licensing.Tests;

public class ClientSignatureTests
{
    private static readonly byte[] Secret = Encoding.UTF8.GetBytes("secret");
    private static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"a\":1}");

    /// <summary>
    /// The defaults form a request that matches the headers made below, signed at time 1000 and
    /// checked with a skew of 300 seconds.
    /// </summary>
    private static bool Verify(string header, string method = "POST", string path = "/api/v1/x?y=1", byte[]? body = null, long now = 1000) =>
        ClientSignature.Verify(Secret, header, method, path, body ?? Body, now, 300, out _, out _);

    [Fact]
    public void MakeThenVerifyRoundTrips()
    {
        // The header is made for "post" and still verifies against "POST", so the method's letter
        // case does not matter.
        string header = ClientSignature.Make(Secret, 1000, "n1", "post", "/api/v1/x?y=1", Body);
        Assert.True(ClientSignature.Verify(Secret, header, "POST", "/api/v1/x?y=1", Body, 1000, 300, out string nonce, out long ts));
        // Verify hands back the header's nonce and timestamp, which the service uses to refuse
        // replays.
        Assert.Equal(("n1", 1000L), (nonce, ts));
    }

    [Fact]
    public void ChangedRequestFails()
    {
        string header = ClientSignature.Make(Secret, 1000, "n1", "POST", "/api/v1/x?y=1", Body);
        // Changing the body, the method or only the query string breaks the signature.
        Assert.False(Verify(header, body: Encoding.UTF8.GetBytes("{\"a\":2}")));
        Assert.False(Verify(header, method: "PUT"));
        Assert.False(Verify(header, path: "/api/v1/x?y=2"));
    }

    [Fact]
    public void TimestampMustBeWithinSkew()
    {
        string header = ClientSignature.Make(Secret, 1000, "n1", "POST", "/api/v1/x?y=1", Body);
        // The skew is inclusive: with a timestamp of 1000, now values 700 and 1300 pass, while 699
        // and 1301 fail.
        Assert.True(Verify(header, now: 1300));
        Assert.True(Verify(header, now: 700));
        Assert.False(Verify(header, now: 1301));
        Assert.False(Verify(header, now: 699));
    }

    [Fact]
    public void MalformedHeadersFailWithoutThrowing()
    {
        // A nonce containing a dot is refused, and a nonce may be 64 characters long but not 65.
        Assert.False(Verify(ClientSignature.Make(Secret, 1000, "a.b", "POST", "/api/v1/x?y=1", Body)));
        Assert.False(Verify(ClientSignature.Make(Secret, 1000, new string('n', 65), "POST", "/api/v1/x?y=1", Body)));
        Assert.True(Verify(ClientSignature.Make(Secret, 1000, new string('n', 64), "POST", "/api/v1/x?y=1", Body)));
        // Non-hex signature text and an empty header give false instead of an exception.
        Assert.False(Verify("1000.n1.zz" + new string('0', 62)));
        Assert.False(Verify(""));
    }

    [Fact]
    public void SecretBytesReadsBase64ElseUtf8()
    {
        // Text that decodes as base64 gives its bytes, here 1, 2, 3; any other text gives its
        // UTF-8 bytes.
        Assert.Equal(new byte[] { 1, 2, 3 }, ClientSignature.SecretBytes("AQID"));
        Assert.Equal(Encoding.UTF8.GetBytes("not base64!"), ClientSignature.SecretBytes("not base64!"));
    }
}

public class SealedBoxTests
{
    [Fact]
    public void SealThenOpenGivesMessageBack()
    {
        var (pk, sk) = SealedBox.CreateKeyPair();
        byte[] box = SealedBox.Seal(Encoding.UTF8.GetBytes("hello"), pk);
        // A sealed box is the message length plus Overhead, so the 5-byte "hello" seals to 5 +
        // Overhead bytes.
        Assert.Equal(5 + SealedBox.Overhead, box.Length);
        Assert.Equal("hello", Encoding.UTF8.GetString(SealedBox.Open(box, pk, sk)!));
    }

    [Fact]
    public void OpenRefusesOtherKeysAndShortBoxes()
    {
        var (pk, sk) = SealedBox.CreateKeyPair();
        var (otherPk, otherSk) = SealedBox.CreateKeyPair();
        byte[] box = SealedBox.Seal(new byte[10], pk);
        // Opening with another key pair, or a box shorter than Overhead, gives null instead of
        // throwing.
        Assert.Null(SealedBox.Open(box, otherPk, otherSk));
        Assert.Null(SealedBox.Open(new byte[SealedBox.Overhead - 1], pk, sk));
    }

    [Fact]
    public void PublicKeyOfDerivesThePairsKey()
    {
        var (pk, sk) = SealedBox.CreateKeyPair();
        Assert.Equal(pk, SealedBox.PublicKeyOf(sk));
    }

    [Fact]
    public void WrongSizeKeysThrow()
    {
        // A 31-byte secret key and a 33-byte public key both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => SealedBox.PublicKeyOf(new byte[31]));
        Assert.Throws<ArgumentException>(() => SealedBox.Seal(new byte[1], new byte[33]));
    }
}

public class EnvelopeVerifierTests
{
    /// <summary>
    /// A fixed time keeps the checks from depending on the clock.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // A registered key that signs nothing: every envelope below carries a signature it did not make.
    private static EnvelopeVerifier Verifier()
    {
        // Only the public half is registered, under the id k1, and the key itself is disposed on
        // return.
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        return new EnvelopeVerifier(new Dictionary<string, string>
        {
            ["k1"] = Convert.ToBase64String(key.PublicKey.Export(KeyBlobFormat.RawPublicKey)),
        });
    }

    [Theory]
    [InlineData(EnvelopeKinds.Package)]
    [InlineData(EnvelopeKinds.Lease)]
    [InlineData(EnvelopeKinds.Update)]
    public void RefusesWhatTheKeyDidNotSign(string kind)
    {
        EnvelopeVerifier v = Verifier();
        // The ids, names and numbers passed are placeholders, because every envelope below is
        // refused before they would be compared.
        Func<SignedEnvelope?, string> verify = kind switch
        {
            EnvelopeKinds.Package => e => v.VerifyPackage(e!, Guid.Empty, Guid.Empty, "r", "Warrior", 1, Now).Error,
            EnvelopeKinds.Lease => e => v.VerifyLease(e!, Guid.Empty, Guid.Empty, "r", Now).Error,
            _ => e => v.VerifyUpdateManifest(e!, "stable", Now).Error,
        };
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"format\":1}"));
        // The signature is 64 zero bytes: the right size, but not made by the key.
        string signature = Convert.ToBase64String(new byte[64]);

        // Checks run in order: kind, key id, payload, signature. A null envelope or a wrong kind
        // gives wrong_kind, K1 is unknown because key ids match by case, and the %%% payload gives
        // corrupt even though its signature is also bad.
        Assert.Equal("wrong_kind", verify(null));
        Assert.Equal("wrong_kind", verify(new SignedEnvelope(EnvelopeKinds.DiagnosticKey, "k1", payload, signature)));
        Assert.Equal("unknown_key", verify(new SignedEnvelope(kind, "K1", payload, signature)));
        Assert.Equal("corrupt", verify(new SignedEnvelope(kind, "k1", "%%%", signature)));
        Assert.Equal("bad_signature", verify(new SignedEnvelope(kind, "k1", payload, signature)));
        // A 63-byte signature is also reported as bad_signature instead of throwing.
        Assert.Equal("bad_signature", verify(new SignedEnvelope(kind, "k1", payload, Convert.ToBase64String(new byte[63]))));
    }

    [Fact]
    public void FileMatchesComparesSha256IgnoringCase()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "build");
        string sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("build")));
        // Convert.ToHexString gives upper case, so passing the lower-case form shows that the
        // comparison ignores case.
        Assert.True(EnvelopeVerifier.FileMatches(path, sha.ToLowerInvariant()));
        Assert.False(EnvelopeVerifier.FileMatches(path, EnvelopeVerifier.ProfileHash("other")));
        File.Delete(path);
    }

    [Fact]
    public void ProfileHashIsSha256OfTheText()
    {
        // Convert.ToHexString gives upper case and Assert.Equal compares exactly, so ProfileHash
        // returns upper-case hex of the SHA-256 of the UTF-8 text.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("{\"a\": 1}"))), EnvelopeVerifier.ProfileHash("{\"a\": 1}"));
    }
}
