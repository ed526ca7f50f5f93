/*
 * Checks Ed25519 signatures over a byte span, a stream or a file, using BigInteger arithmetic
 * modulo 2^255 − 19 on affine twisted Edwards points. Verify decodes the key A and the signature's
 * first half R into points and reads its second half as s. It hashes R, A and the message with
 * SHA-512 into k, and accepts only when [s]B equals R + [k]A. Decompress, Add and Multiply sit on
 * top of Mod and Inverse.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;

namespace PelvoDor.Core;

/// <summary>Verification-only Ed25519, dependency-free.</summary>
public static class Ed25519Signature
{
    public const int PublicKeyLength = 32;
    public const int SignatureLength = 64;

    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252)
        + BigInteger.Parse("27742317777372353535851937790883648493", CultureInfo.InvariantCulture);
    /// <summary>
    /// The curve constant d = −121665/121666 mod P, built through Inverse.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
    private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - 1) / 4, P);
    /// <summary>
    /// Base point B with y = 4/5 and even x. Static initializers run in text order, so this must
    /// stay below D and SqrtMinusOne, which Decompress reads.
    /// </summary>
    private static readonly Point Base = Decompress(Mod(4 * Inverse(5)), false)!.Value;
    private static readonly Point Neutral = new Point(BigInteger.Zero, BigInteger.One);

    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        // Wraps a copy of the span in a stream so both overloads share one hashing path.
        using var stream = new MemoryStream(message.ToArray(), false);
        return Verify(publicKey, stream, signature);
    }

    public static bool Verify(ReadOnlySpan<byte> publicKey, Stream message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != PublicKeyLength || signature.Length != SignatureLength)
        {
            return false;
        }
        if (Decode(publicKey) is not { } key || Decode(signature.Slice(0, PublicKeyLength)) is not { } r)
        {
            return false;
        }
        var s = new BigInteger(signature.Slice(PublicKeyLength), isUnsigned: true, isBigEndian: false);
        // Rejecting s ≥ L leaves one accepted s per signature.
        if (s >= L)
        {
            return false;
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        hash.AppendData(signature.Slice(0, PublicKeyLength));
        hash.AppendData(publicKey);
        var buffer = new byte[65536];
        int read;
        while ((read = message.Read(buffer, 0, buffer.Length)) > 0)
        {
            hash.AppendData(buffer, 0, read);
        }
        // The 64-byte digest, read little-endian and reduced mod L, gives k.
        var k = new BigInteger(hash.GetHashAndReset(), isUnsigned: true, isBigEndian: false) % L;
        // Record equality compares X and Y; both sides are fully reduced by Mod, so equal points
        // compare equal.
        return Multiply(Base, s) == Add(r, Multiply(key, k));
    }

    /// <summary>Verifies a file against base64 key and signature; false
    /// for malformed base64 or an unreadable file.</summary>
    public static bool VerifyFile(string publicKeyBase64, string path, string signatureBase64)
    {
        try
        {
            var publicKey = Convert.FromBase64String(publicKeyBase64);
            var signature = Convert.FromBase64String(signatureBase64);
            using var file = File.OpenRead(path);
            return Verify(publicKey, file, signature);
        }
        catch (Exception error) when (error is FormatException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static Point? Decode(ReadOnlySpan<byte> encoded)
    {
        var bytes = encoded.ToArray();
        // The top bit of the last byte carries x's parity; clearing it leaves y.
        var xIsOdd = (bytes[31] & 0x80) != 0;
        bytes[31] &= 0x7F;
        var y = new BigInteger(bytes, isUnsigned: true, isBigEndian: false);
        if (y >= P)
        {
            return null;
        }
        return Decompress(y, xIsOdd);
    }

    private static Point? Decompress(BigInteger y, bool xIsOdd)
    {
        var ySquared = Mod(y * y);
        // From −x² + y² = 1 + d·x²·y²: x² = (y² − 1)/(d·y² + 1).
        var xSquared = Mod((ySquared - 1) * Inverse(Mod(D * ySquared + 1)));
        // This power is a square root of either x² or −x². The second case is fixed by multiplying
        // by √−1, and if neither squares back, there is no point.
        var x = BigInteger.ModPow(xSquared, (P + 3) / 8, P);
        if (Mod(x * x) != xSquared)
        {
            x = Mod(x * SqrtMinusOne);
        }
        if (Mod(x * x) != xSquared)
        {
            return null;
        }
        if (x.IsZero && xIsOdd)
        {
            return null;
        }
        // Picks x or P − x so the parity matches the flag.
        if (!x.IsEven != xIsOdd)
        {
            x = P - x;
        }
        return new Point(x, y);
    }

    private static Point Add(Point one, Point other)
    {
        var product = Mod(D * one.X * other.X * one.Y * other.Y);
        var x = Mod((one.X * other.Y + other.X * one.Y) * Inverse(Mod(1 + product)));
        var y = Mod((one.Y * other.Y + one.X * other.X) * Inverse(Mod(1 - product)));
        return new Point(x, y);
    }

    private static Point Multiply(Point point, BigInteger scalar)
    {
        var result = Neutral;
        var addend = point;
        // Double-and-add from the low bit: for 5 (binary 101), result adds P, then 4P, giving 5P.
        for (; !scalar.IsZero; scalar >>= 1)
        {
            if (!scalar.IsEven)
            {
                result = Add(result, addend);
            }
            addend = Add(addend, addend);
        }
        return result;
    }

    private static BigInteger Mod(BigInteger value)
    {
        // C#'s % keeps the dividend's sign, so −3 stays −3 and is shifted to P − 3.
        var remainder = value % P;
        return remainder.Sign >= 0 ? remainder : remainder + P;
    }

    private static BigInteger Inverse(BigInteger value)
    {
        // By Fermat, value^(P−2) is the inverse modulo the prime P; zero maps to zero.
        return BigInteger.ModPow(Mod(value), P - 2, P);
    }

    private readonly record struct Point(BigInteger X, BigInteger Y);
}
