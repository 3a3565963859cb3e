/*
 * Reads an authorization (CAF) XML, from a file path or from a string, into a CafData. Both entry
 * points load the XML with whitespace preserved and share ParseFromXml. ParseFromXml finds the CAF
 * and DA nodes first with unprefixed XPath and then with the sii prefix, so documents with or
 * without the SII default namespace are read alike. Required DA fields are copied or parsed as
 * integers, while the public key and the FRMA signature are optional. The RSASK private key is
 * read either as PEM text or as separate components, and the raw DA and CAF XML are kept as well.
 */
using System.Xml;
using DteSiiChile.Models;
using System.Security.Cryptography.X509Certificates;

namespace DteSiiChile.Services;

public static class CafParser
{
    public static CafData Parse(string cafFilePath)
    {
        // Whitespace is kept so the DA and CAF OuterXml stored at the end keep the source's exact
        // layout.
        var xmlDoc = new XmlDocument { PreserveWhitespace = true };
        xmlDoc.Load(cafFilePath);
        return ParseFromXml(xmlDoc);
    }

    public static CafData ParseFromString(string cafXmlContent)
    {
        var xmlDoc = new XmlDocument { PreserveWhitespace = true };
        xmlDoc.LoadXml(cafXmlContent);
        return ParseFromXml(xmlDoc);
    }

    private static CafData ParseFromXml(XmlDocument xmlDoc)
    {
        var nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
        nsMgr.AddNamespace("sii", "http://www.sii.cl/SiiDte");

        // Find CAF node (under AUTORIZACION or anywhere in the document)
        var autorizacion = xmlDoc.SelectSingleNode("//AUTORIZACION")
                        ?? xmlDoc.SelectSingleNode("//sii:AUTORIZACION", nsMgr);

        // Search order is CAF directly under AUTORIZACION (plain, then prefixed), then the first
        // CAF anywhere in the document.
        var cafNode = autorizacion?.SelectSingleNode("CAF")
                   ?? autorizacion?.SelectSingleNode("sii:CAF", nsMgr)
                   ?? xmlDoc.SelectSingleNode("//CAF")
                   ?? xmlDoc.SelectSingleNode("//sii:CAF", nsMgr);

        if (cafNode == null)
            throw new InvalidOperationException("No se encontró el nodo CAF en el archivo.");

        var daNode = cafNode.SelectSingleNode("DA")
                  ?? cafNode.SelectSingleNode("sii:DA", nsMgr);

        if (daNode == null)
            throw new InvalidOperationException("No se encontró el nodo DA dentro de CAF.");

        // GetNodeText returns an empty string for a missing element, so a missing TD, RNG/D, RNG/H
        // or IDK makes int.Parse throw FormatException, while missing text fields just stay empty.
        var caf = new CafData
        {
            RutEmisor = GetNodeText(daNode, "RE", nsMgr),
            RazonSocial = GetNodeText(daNode, "RS", nsMgr),
            TipoDte = int.Parse(GetNodeText(daNode, "TD", nsMgr)),
            FolioDesde = int.Parse(GetNodeText(daNode, "RNG/D", nsMgr)),
            FolioHasta = int.Parse(GetNodeText(daNode, "RNG/H", nsMgr)),
            FechaAutorizacion = GetNodeText(daNode, "FA", nsMgr),
            Idk = int.Parse(GetNodeText(daNode, "IDK", nsMgr)),
        };

        // RSAPK node (public key)
        var rsapkNode = daNode.SelectSingleNode("RSAPK")
                     ?? daNode.SelectSingleNode("sii:RSAPK", nsMgr);
        if (rsapkNode != null)
        {
            caf.RsaPublicKeyModulus = GetNodeText(rsapkNode, "M", nsMgr);
            caf.RsaPublicKeyExponent = GetNodeText(rsapkNode, "E", nsMgr);
        }

        // FRMA node (signature from SII)
        var frmaNode = cafNode.SelectSingleNode("FRMA")
                    ?? cafNode.SelectSingleNode("sii:FRMA", nsMgr);
        if (frmaNode != null)
        {
            caf.FirmaCAF = frmaNode.InnerText;
            // Without an algoritmo attribute the algorithm defaults to SHA1withRSA.
            caf.AlgoritmoFirmaCAF = frmaNode.Attributes?["algoritmo"]?.Value ?? "SHA1withRSA";
        }

        // RSASK node (private key) - might be PEM format directly or within RSASK
        var rsaskNode = autorizacion?.SelectSingleNode("RSASK");
        if (rsaskNode == null) rsaskNode = autorizacion?.SelectSingleNode("sii:RSASK", nsMgr);
        // RSASK is searched only under AUTORIZACION, so a CAF found without that parent leaves
        // every private key field unset.
        if (rsaskNode != null)
        {
            var rsaskText = rsaskNode.InnerText.Trim();
            // Text containing a PEM header is kept whole; otherwise the M, E, D, P and Q children
            // are read, each empty when absent.
            if (rsaskText.Contains("-----BEGIN"))
            {
                caf.RsaPrivateKeyPem = rsaskText;
            }
            else
            {
                caf.RsaPrivateKeyModulus = GetNodeText(rsaskNode, "M", nsMgr);
                caf.RsaPrivateKeyExponent = GetNodeText(rsaskNode, "E", nsMgr);
                caf.RsaPrivateKeyD = GetNodeText(rsaskNode, "D", nsMgr);
                caf.RsaPrivateKeyP = GetNodeText(rsaskNode, "P", nsMgr);
                caf.RsaPrivateKeyQ = GetNodeText(rsaskNode, "Q", nsMgr);
            }
        }

        caf.DaXml = daNode.OuterXml;
        caf.CafXml = cafNode.OuterXml;

        return caf;
    }

    /// <summary>
    /// Tries the path as given, then prefixes every step with sii:, e.g. "RNG/D" becomes
    /// "sii:RNG/sii:D"; returns an empty string when neither matches.
    /// </summary>
    private static string GetNodeText(XmlNode parent, string xpath, XmlNamespaceManager nsMgr)
    {
        var node = parent.SelectSingleNode(xpath);
        if (node != null) return node.InnerText;

        // Try with namespace
        var nsXpath = string.Join("/", xpath.Split('/').Select(p => $"sii:{p}"));
        node = parent.SelectSingleNode(nsXpath, nsMgr);
        return node?.InnerText ?? string.Empty;
    }
}
