using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace DteSiiChile.Services;

/// <summary>
/// Firma XML-DSig como la pide el SII: referencia "#ID", C14N inclusiva, digest SHA-1, RSA-SHA1 y
/// KeyInfo con RSAKeyValue y X509Data.
/// </summary>
public class XmlDsigSigner
{
    private readonly X509Certificate2 _certificate;

    public XmlDsigSigner(string pfxPath, string pfxPassword)
        : this(X509CertificateLoader.LoadPkcs12FromFile(pfxPath, pfxPassword, X509KeyStorageFlags.Exportable))
    {
    }

    public XmlDsigSigner(X509Certificate2 certificate)
    {
        _certificate = certificate;
    }

    /// <summary>
    /// Devuelve el elemento &lt;Signature&gt; sobre el elemento cuyo atributo ID es <paramref name="id"/>.
    /// El texto se carga conservando los espacios, porque el llamador pega la firma en ese mismo texto.
    /// </summary>
    public string SignXmlElement(string xml, string id)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);

        var rsa = _certificate.GetRSAPrivateKey()
                  ?? throw new InvalidOperationException("El certificado no tiene llave privada RSA.");
        var signedXml = new SignedXml(doc) { SigningKey = rsa };
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

        var reference = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA1Url };
        reference.AddTransform(new XmlDsigC14NTransform());
        signedXml.AddReference(reference);

        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new RSAKeyValue(rsa));
        keyInfo.AddClause(new KeyInfoX509Data(_certificate));
        signedXml.KeyInfo = keyInfo;

        signedXml.ComputeSignature();
        return signedXml.GetXml().OuterXml;
    }
}
