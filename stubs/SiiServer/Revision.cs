// Stand-in for the SII's checks on what it receives: the XML-DSig of a signed seed, and for an
// upload the envelope's SetDoc signature, each DTE's signature (on the DTE as it stands on its own),
// each TED's FRMT against the RSAPK of the CAF inside it, and that CAF's FRMA against the SII's key.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SiiServer;

public static class Revision
{
    /// <summary>The seed, when the signature verifies with the certificate in its KeyInfo; else null.</summary>
    public static string? SemillaFirmada(string xml)
    {
        try
        {
            var doc = Cargar(xml);
            var signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
            var cert = signed.KeyInfo.OfType<KeyInfoX509Data>().First().Certificates![0] as X509Certificate2;
            return signed.CheckSignature(cert!, true) ? doc.GetElementsByTagName("Semilla")[0]?.InnerText.Trim() : null;
        }
        catch { return null; }
    }

    public static (string RutEmisor, string RutEnvia, bool FirmaSetOk, List<DteRecibido> Dtes) Revisar(string xml, RSA llaveSii)
    {
        var doc = Cargar(xml);
        var dtes = Regex.Matches(xml, @"<DTE\b.*?</DTE>", RegexOptions.Singleline).Select(m =>
        {
            var motivo = !FirmaValida(m.Value) ? "Firma del DTE inválida"
                       : !TimbreValido(m.Value, llaveSii) ? "Timbre (TED) inválido" : "";
            return new DteRecibido(Numero(m.Value, "TipoDTE"), Numero(m.Value, "Folio"), motivo == "", motivo);
        }).ToList();
        return (Texto(doc, "RutEmisor"), Texto(doc, "RutEnvia"), FirmaValida(xml), dtes);
    }

    /// <summary>Checks the Signature that is a child of the root, with the key in its KeyInfo.</summary>
    private static bool FirmaValida(string xml)
    {
        try
        {
            var doc = Cargar(xml);
            var firma = doc.DocumentElement!.ChildNodes.OfType<XmlElement>().Single(e => e.LocalName == "Signature");
            var signed = new SignedXml(doc);
            signed.LoadXml(firma);
            return signed.CheckSignature();
        }
        catch { return false; }
    }

    private static bool TimbreValido(string dte, RSA llaveSii)
    {
        try
        {
            var dd = Parte(dte, @"(<DD>.*?</DD>)");
            var da = Parte(dd, @"(<DA>.*?</DA>)");
            using var llaveCaf = RSA.Create();
            llaveCaf.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(Parte(da, "<M>(.*?)</M>")),
                Exponent = Convert.FromBase64String(Parte(da, "<E>(.*?)</E>")),
            });
            return Verifica(llaveSii, da, Parte(dd, "<FRMA[^>]*>(.*?)</FRMA>"))
                && Verifica(llaveCaf, dd, Parte(dte, "<FRMT[^>]*>(.*?)</FRMT>"));
        }
        catch { return false; }
    }

    private static bool Verifica(RSA key, string texto, string firmaB64)
        => key.VerifyData(Encoding.Latin1.GetBytes(texto), Convert.FromBase64String(firmaB64),
                          HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

    private static string Parte(string texto, string patron)
    {
        var m = Regex.Match(texto, patron, RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value : throw new FormatException("Falta " + patron);
    }

    private static int Numero(string texto, string tag)
        => int.TryParse(Regex.Match(texto, $"<{tag}>(\\d+)</{tag}>").Groups[1].Value, out var n) ? n : 0;

    private static string Texto(XmlDocument doc, string tag) => doc.GetElementsByTagName(tag)[0]?.InnerText ?? "";

    private static XmlDocument Cargar(string xml)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        return doc;
    }
}
