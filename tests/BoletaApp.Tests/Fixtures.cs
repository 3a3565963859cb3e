using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using DteSiiChile.Models;

namespace BoletaApp.Tests;

/// <summary>Datos de prueba hechos en el momento: CAF con llave propia, certificado y boletas.</summary>
public static class Fixtures
{
    public const string RutEmisor = "76543210-3";

    /// <summary>
    /// CAF de prueba con su propia llave RSA; la FRMA la firma una llave de prueba, no la del SII.
    /// Con <paramref name="parts"/> la RSASK va en partes M/E/D/P/Q en vez de PEM.
    /// </summary>
    public static string Caf(int tipo, int desde, int hasta, bool ns = false, bool parts = false)
    {
        using var key = RSA.Create(1024);
        var p = key.ExportParameters(true);
        var da = $"<DA><RE>{RutEmisor}</RE><RS>EMPRESA DE PRUEBA</RS><TD>{tipo}</TD><RNG><D>{desde}</D><H>{hasta}</H></RNG>" +
                 $"<FA>2026-01-01</FA><RSAPK><M>{B64(p.Modulus)}</M><E>{B64(p.Exponent)}</E></RSAPK><IDK>100</IDK></DA>";
        using var autoridad = RSA.Create(1024);
        var frma = B64(autoridad.SignData(Encoding.Latin1.GetBytes(da), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        var rsask = parts
            ? $"<M>{B64(p.Modulus)}</M><E>{B64(p.Exponent)}</E><D>{B64(p.D)}</D><P>{B64(p.P)}</P><Q>{B64(p.Q)}</Q>"
            : key.ExportRSAPrivateKeyPem();
        var xmlns = ns ? " xmlns=\"http://www.sii.cl/SiiDte\"" : "";
        return $"<?xml version=\"1.0\"?>\n<AUTORIZACION{xmlns}>\n<CAF version=\"1.0\">{da}<FRMA algoritmo=\"SHA1withRSA\">{frma}</FRMA></CAF>\n" +
               $"<RSASK>{rsask}</RSASK>\n</AUTORIZACION>\n";
    }

    /// <summary>Certificado autofirmado con llave privada; su sujeto lleva el RUT en SERIALNUMBER.</summary>
    public static byte[] Pfx(string password, string rut = "11111111-1")
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN=Firmante Prueba, SERIALNUMBER={rut}", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return cert.Export(X509ContentType.Pfx, password);
    }

    public static X509Certificate2 Cert()
        => X509CertificateLoader.LoadPkcs12(Pfx("clave"), "clave", X509KeyStorageFlags.Exportable);

    public static DteDocument Documento(int tipo, int folio, string item = "Pan amasado")
    {
        var dte = new DteDocument
        {
            TipoDte = tipo, Folio = folio, FechaEmision = "2026-12-14",
            RutEmisor = RutEmisor, RazonSocialEmisor = "EMPRESA DE PRUEBA", GiroEmisor = "PANADERIA",
            DireccionEmisor = "Calle 1", ComunaEmisor = "Santiago", CiudadEmisor = "Santiago",
            RutReceptor = tipo is 39 or 41 ? "66666666-6" : "77777777-7", RazonSocialReceptor = "CLIENTE & CIA",
            MontoNeto = 840, MontoIva = 160, MontoTotal = 1000, TasaIva = 19,
            RutEnvia = "11111111-1", FechaResolucion = "2011-01-14", NumeroResolucion = 0,
        };
        dte.Items.Add(new DteItem { NombreItem = item, Cantidad = 1, PrecioUnitario = 1000, MontoItem = 1000 });
        return dte;
    }

    /// <summary>Verifica cada firma hija de la raíz con la llave de su KeyInfo.</summary>
    public static bool FirmasValidas(string xml)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var firmas = doc.DocumentElement!.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Signature").ToList();
        return firmas.Count > 0 && firmas.All(f =>
        {
            var signed = new SignedXml(doc);
            signed.LoadXml(f);
            return signed.CheckSignature();
        });
    }

    /// <summary>Cada trozo &lt;tag ...&gt;...&lt;/tag&gt; del texto, tal como está escrito.</summary>
    public static List<string> Trozos(string xml, string tag)
    {
        var list = new List<string>();
        for (int i = xml.IndexOf("<" + tag); i >= 0; i = xml.IndexOf("<" + tag, i + 1))
        {
            if (xml[i + tag.Length + 1] is not (' ' or '>')) continue;
            var end = xml.IndexOf("</" + tag + ">", i) + tag.Length + 3;
            list.Add(xml[i..end]);
        }
        return list;
    }

    private static string B64(byte[]? b) => Convert.ToBase64String(b!);
}
