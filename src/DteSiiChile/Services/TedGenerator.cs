/*
 * Builds the electronic stamp for a document. It writes the DD element from the document's fields,
 * the CAF's XML node and a caller-supplied timestamp, signs that exact text with the CAF's private
 * key (SHA-1, PKCS#1 v1.5), and wraps the DD and the Base64 signature in a TED element. The key
 * comes either from a PEM string or from Base64 modulus, exponents and primes, and the CRT values
 * are computed from those.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using DteSiiChile.Models;

namespace DteSiiChile.Services;

/// <summary>
/// Timbre Electrónico (TED): el DD con los datos del documento y el CAF, firmado SHA1withRSA con la
/// llave privada del CAF.
/// </summary>
public static class TedGenerator
{
    public static string GenerateTed(DteDocument dte, CafData caf, string timestamp)
    {
        var sb = new StringBuilder();
        sb.Append("<DD>");
        sb.Append($"<RE>{DteBuilder.EscapeXml(dte.RutEmisor)}</RE>");
        sb.Append($"<TD>{dte.TipoDte}</TD>");
        sb.Append($"<F>{dte.Folio}</F>");
        sb.Append($"<FE>{DteBuilder.EscapeXml(dte.FechaEmision)}</FE>");
        sb.Append($"<RR>{DteBuilder.EscapeXml(dte.RutReceptor)}</RR>");
        sb.Append($"<RSR>{DteBuilder.EscapeXml(Cut(dte.RazonSocialReceptor))}</RSR>");
        sb.Append($"<MNT>{DteBuilder.RoundUp(dte.MontoTotal)}</MNT>");
        sb.Append($"<IT1>{DteBuilder.EscapeXml(Cut(dte.Items.FirstOrDefault()?.NombreItem))}</IT1>");
        // CafXml is appended as raw text, without escaping, so the signed DD holds the CAF exactly
        // as it was stored.
        sb.Append(caf.CafXml);
        sb.Append($"<TSTED>{timestamp}</TSTED>");
        sb.Append("</DD>");
        var dd = sb.ToString();

        // La firma cubre el DD tal como queda en el TED, en bytes ISO-8859-1.
        using var rsa = LoadCafKey(caf);
        var firma = rsa.SignData(Encoding.Latin1.GetBytes(dd), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        return $"<TED version=\"1.0\">{dd}<FRMT algoritmo=\"SHA1withRSA\">{Convert.ToBase64String(firma)}</FRMT></TED>";
    }

    private static RSA LoadCafKey(CafData caf)
    {
        var rsa = RSA.Create();
        if (!string.IsNullOrWhiteSpace(caf.RsaPrivateKeyPem))
        {
            rsa.ImportFromPem(caf.RsaPrivateKeyPem);
            return rsa;
        }
        if (string.IsNullOrWhiteSpace(caf.RsaPrivateKeyD))
            throw new InvalidOperationException("El CAF no trae la llave privada (RSASK).");

        // Partes M/E/D/P/Q: los parámetros CRT se derivan de ellas.
        var n = Convert.FromBase64String(caf.RsaPrivateKeyModulus);
        var d = ToBig(caf.RsaPrivateKeyD);
        var p = ToBig(caf.RsaPrivateKeyP);
        var q = ToBig(caf.RsaPrivateKeyQ);
        // RSAParameters needs P, Q, DP, DQ and InverseQ to be exactly half the modulus length,
        // rounded up, and D to be the full length: a 128-byte modulus gives 64-byte CRT values and
        // a 128-byte D.
        int half = (n.Length + 1) / 2;
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = n,
            Exponent = Convert.FromBase64String(caf.RsaPrivateKeyExponent),
            D = ToBytes(d, n.Length),
            P = ToBytes(p, half),
            Q = ToBytes(q, half),
            DP = ToBytes(d % (p - 1), half),
            DQ = ToBytes(d % (q - 1), half),
            InverseQ = ToBytes(BigInteger.ModPow(q, p - 2, p), half),
        });
        return rsa;
    }

    private static BigInteger ToBig(string b64)
        => new(Convert.FromBase64String(b64), isUnsigned: true, isBigEndian: true);

    private static byte[] ToBytes(BigInteger value, int length)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        var padded = new byte[length];
        // Left-pads with zeros so the big-endian number keeps its value; a value longer than
        // length gives a negative index and CopyTo throws.
        bytes.CopyTo(padded, length - bytes.Length);
        return padded;
    }

    /// <summary>
    /// Null becomes an empty string; longer text keeps its first 40 characters, so a 45-character
    /// name loses its last 5.
    /// </summary>
    private static string Cut(string? value)
        => value is { Length: > 40 } ? value[..40] : value ?? "";
}
