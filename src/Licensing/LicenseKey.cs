using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Obrenix.Licensing;

/// <summary>
/// The text form of a licence key: "OBRENIX1-" and the payload in base32, in groups of five. The
/// payload is the flags, the products, the end date, the machine, the customer and a signature over
/// all of those.
/// </summary>
public static class LicenseKey
{
    const string Prefix = "OBRENIX1-";

    /// <summary>
    /// The maker's public key (P-256). This is a stand-in whose private half was never kept, so no
    /// key is genuine here; nothing may replace it.
    /// </summary>
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+p6MWJ2ty85NeE17iBVn88KfyRDJTy4ob/DUxav4xBkQV/IK7EC1rIemSshb9r++BlU3M/lWz7o4qOc7YtKVTw==";

    const int SignatureLength = 64;

    /// <summary>The key found in some text (an e-mail, the clipboard), in its own form.</summary>
    /// <exception cref="FormatException">There is no key in the text, or the payload is not laid out as a key's.</exception>
    public static string Canonical(string text)
    {
        return Format(Payload(text));
    }

    /// <summary>The fields of the key in some text. The signature is not checked here.</summary>
    /// <exception cref="FormatException">As for <see cref="Canonical"/>.</exception>
    public static DecodedKey Decode(string key)
    {
        var payload = Payload(key);
        var at = 0;
        var flags = payload[at++];
        var ids = new ushort[payload[at++]];
        for (var i = 0; i < ids.Length; i++, at += 2)
        {
            ids[i] = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(at));
        }
        var days = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(at));
        at += 2;
        var machine = MachineFingerprint.Format(payload.AsSpan(at, MachineFingerprint.Length));
        at += MachineFingerprint.Length;
        var name = Encoding.UTF8.GetString(payload, at + 1, payload[at]);
        return new DecodedKey((flags & 1) != 0, (flags & 2) != 0, days == 0 ? null : new DateTime(2000, 1, 1).AddDays(days), machine, name)
        {
            ProductIds = ids,
            Signed = payload[..^SignatureLength],
            Signature = payload[^SignatureLength..],
        };
    }

    /// <summary>Whether the maker signed the key.</summary>
    internal static bool IsGenuine(DecodedKey key)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        return ecdsa.VerifyData(key.Signed, key.Signature, HashAlgorithmName.SHA256);
    }

    /// <summary>A payload in the key's text form.</summary>
    internal static string Format(byte[] payload)
    {
        return Prefix + string.Join("-", Base32.Encode(payload).Chunk(5).Select(group => new string(group)));
    }

    /// <summary>The payload of the key in the text, checked to be laid out exactly as a key's.</summary>
    static byte[] Payload(string text)
    {
        var start = text.IndexOf(Prefix, StringComparison.Ordinal);
        if (start < 0)
        {
            throw new FormatException($"it does not contain {Prefix}");
        }
        start += Prefix.Length;
        var end = start;
        while (end < text.Length && (Base32.Alphabet.Contains(text[end]) || text[end] == '-'))
        {
            end++;
        }
        var payload = Base32.Decode(text[start..end].Replace("-", ""));
        if (payload.Length == 0)
        {
            throw new FormatException($"nothing follows {Prefix}");
        }
        // Walks the layout: flags, count, the ids, the end date and the machine, then the name's
        // length byte, the name and the signature, which must end exactly where the payload ends.
        var length = payload.Length < 2 ? 2 : 2 + payload[1] * 2 + 2 + MachineFingerprint.Length;
        length += 1 + (payload.Length > length ? payload[length] : 0) + SignatureLength;
        if (payload.Length != length)
        {
            throw new FormatException($"the key holds {payload.Length} bytes where its layout needs {length}");
        }
        return payload;
    }
}

/// <summary>The fields of a licence key, read but not checked.</summary>
public sealed record DecodedKey(bool IsSpinOff, bool Commercial, DateTime? Expires, string MachineId, string Customer)
{
    /// <summary>The products the key lists.</summary>
    internal ushort[] ProductIds { get; init; } = [];
    /// <summary>The bytes the signature was made over.</summary>
    internal byte[] Signed { get; init; } = [];
    /// <summary>The signature, r then s.</summary>
    internal byte[] Signature { get; init; } = [];

    /// <summary>Whether the key lists the product.</summary>
    public bool Covers(Product product)
    {
        return ProductIds.Contains(product.Id);
    }
}
