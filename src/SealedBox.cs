using System.Runtime.InteropServices;

namespace AmeisenBotX.Licensing;

/// <summary>
/// Anonymous sealed boxes (<c>crypto_box_seal</c>) through libsodium.
/// </summary>
public static partial class SealedBox
{
    private const string Lib = "libsodium";

    [LibraryImport(Lib)]
    private static partial int sodium_init();

    [LibraryImport(Lib)]
    private static partial int crypto_box_keypair(byte[] pk, byte[] sk);

    [LibraryImport(Lib)]
    private static partial int crypto_scalarmult_base(byte[] q, byte[] n);

    [LibraryImport(Lib)]
    private static partial int crypto_box_seal(byte[] c, byte[] m, ulong mlen, byte[] pk);

    [LibraryImport(Lib)]
    private static partial int crypto_box_seal_open(byte[] m, byte[] c, ulong clen, byte[] pk, byte[] sk);

    /// <summary>
    /// sodium_init returns 0 on first success, 1 if already initialised, and -1 on failure. Lazy
    /// runs it once, and a failure is cached, so every later call throws.
    /// </summary>
    private static readonly Lazy<bool> init = new(() => sodium_init() >= 0);

    /// <summary>Size of a recipient's public key.</summary>
    public const int PublicKeySize = 32;

    /// <summary>Size of a recipient's secret key.</summary>
    public const int SecretKeySize = 32;

    /// <summary><c>crypto_box_SEALBYTES</c> — the ephemeral public key plus the Poly1305 tag.</summary>
    public const int Overhead = 48;

    public static (byte[] PublicKey, byte[] SecretKey) CreateKeyPair()
    {
        Init();
        byte[] pk = new byte[PublicKeySize], sk = new byte[SecretKeySize];
        if (crypto_box_keypair(pk, sk) != 0)
        {
            throw new InvalidOperationException("crypto_box_keypair failed");
        }
        return (pk, sk);
    }

    /// <summary>The public half of a secret key.</summary>
    public static byte[] PublicKeyOf(byte[] secretKey)
    {
        Init();
        byte[] pk = new byte[PublicKeySize];
        // crypto_scalarmult_base derives the public key from the secret key. Wrong lengths or a
        // nonzero result are rejected.
        if (secretKey is null || secretKey.Length != SecretKeySize || crypto_scalarmult_base(pk, secretKey) != 0)
        {
            throw new ArgumentException("bad secret key");
        }
        return pk;
    }

    /// <summary>Seals <paramref name="message"/> so that only the holder of the matching secret key can open it.</summary>
    public static byte[] Seal(byte[] message, byte[] recipientPublicKey)
    {
        Init();
        if (recipientPublicKey is null || recipientPublicKey.Length != PublicKeySize)
        {
            throw new ArgumentException("bad public key");
        }

        // A 100-byte message gives a 148-byte box.
        byte[] box = new byte[message.Length + Overhead];
        if (crypto_box_seal(box, message, (ulong)message.Length, recipientPublicKey) != 0)
        {
            throw new InvalidOperationException("crypto_box_seal failed");
        }
        return box;
    }

    /// <summary>
    /// Opens <paramref name="box"/>, or returns <c>null</c> when it is not one of ours.  The recipient's public key
    /// is needed too, because the sealing nonce is derived from it.
    /// </summary>
    public static byte[]? Open(byte[] box, byte[] publicKey, byte[] secretKey)
    {
        Init();
        // Anything shorter than the overhead cannot be a box. It yields null, matching other
        // failures, instead of throwing.
        if (box is null || box.Length < Overhead)
        {
            return null;
        }
        if (publicKey is null || publicKey.Length != PublicKeySize || secretKey is null || secretKey.Length != SecretKeySize)
        {
            return null;
        }

        // A 148-byte box opens to 100 bytes.
        byte[] message = new byte[box.Length - Overhead];
        if (crypto_box_seal_open(message, box, (ulong)box.Length, publicKey, secretKey) != 0)
        {
            return null;
        }
        return message;
    }

    private static void Init()
    {
        if (!init.Value)
        {
            throw new InvalidOperationException("libsodium could not be initialised");
        }
    }
}
