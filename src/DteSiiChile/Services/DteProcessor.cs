/*
 * Turns a DteDocument and its CafData into signed SII envelope XML strings, and can optionally
 * write them to disk in ISO-8859-1. Each document is built by DteBuilder, then stamped with a TED
 * from TedGenerator, then wrapped in a DTE element and signed by the shared XmlDsigSigner. The
 * signed DTE is then placed inside an envelope that is signed again under the "SetDoc" reference.
 * One timestamp string is captured per call and reused for the TED, the document and the envelope
 * placeholders. ParseDteFromXml maps an existing DTE or envelope XML back into a DteDocument so it
 * can go through the same path.
 */
using System.Text;
using System.Xml;
using DteSiiChile.Models;

namespace DteSiiChile.Services;

/// <summary>
/// Orquesta todo el flujo: parsea XML input → genera TED → firma → emite XML de salida.
/// </summary>
public class DteProcessor
{
    /// <summary>
    /// The one signer built by either constructor; every DTE signature and every envelope signature
    /// from this instance uses its certificate.
    /// </summary>
    private readonly XmlDsigSigner _signer;

    /// <summary>
    /// Loads the signing certificate from a PFX file protected by the given password.
    /// </summary>
    public DteProcessor(string pfxPath, string pfxPassword)
    {
        _signer = new XmlDsigSigner(pfxPath, pfxPassword);
    }

    /// <summary>
    /// Uses a certificate object the caller already holds instead of reading a PFX file.
    /// </summary>
    public DteProcessor(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        _signer = new XmlDsigSigner(certificate);
    }

    /// <summary>
    /// Procesa un DTE completo: genera TED, construye XML, firma y retorna el XML final.
    /// </summary>
    public string Process(DteDocument dte, CafData caf, string outputPath = null)
    {
        // Returns only the SII envelope; the client envelope is still built and signed, but it is
        // neither written nor returned.
        return ProcessDual(dte, caf, outputPath, null).SiiXml;
    }

    /// <summary>
    /// Procesa y firma un DTE generando un Envio para el SII y otro para el cliente.
    /// Ambos contienen el mismo DTE firmado; solo cambia el RutReceptor de la carátula.
    /// </summary>
    public (string SiiXml, string ClientXml) ProcessDual(
        DteDocument dte, CafData caf, string siiOutputPath = null, string clientOutputPath = null)
    {
        // Runs before any building or signing, so an out-of-range folio or a CAF of the wrong type
        // throws before anything is written to disk.
        ValidateInputs(dte, caf);

        // Local time without an offset; this single string fills every @!TIMESTAMP!@ placeholder
        // and goes into the TED, so all of them match.
        var timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        // Element ID that the DTE signature references, e.g. folio 15 of type 39 gives "F15T39".
        var docId = $"F{dte.Folio}T{dte.TipoDte}";

        // Paso 1: Generar documento
        var siiDocumento = DteBuilder.BuildDocumento(dte, docId);

        // Paso 2: Generar TED (Timbre Electrónico)
        Console.WriteLine("  Generando TED (Timbre Electrónico)...");
        // The TED has to be inserted before signing, because the signature covers the whole DTE
        // content and a later substitution would invalidate it.
        var tedContent = TedGenerator.GenerateTed(dte, caf, timestamp);

        // Paso 3: Reemplazar TED y TIMESTAMP en el documento SII
        siiDocumento = siiDocumento
            .Replace("@!TED!@", tedContent)
            .Replace("@!TIMESTAMP!@", timestamp);

        // Paso 4: Envolver en DTE
        var dteWrapperSii = $@"<DTE version=""1.0"" xmlns=""http://www.sii.cl/SiiDte"">{siiDocumento}</DTE>";

        // Paso 5: Firmar
        Console.WriteLine("  Firmando documento DTE...");
        // Signs the wrapper as it stands and returns only the signature element, which the next
        // line places just before the closing DTE tag.
        var signatureDte = _signer.SignXmlElement(dteWrapperSii, docId);
        // This signed DTE string is embedded unchanged in both envelopes, so SII and client carry
        // the very same DTE signature.
        var signedDteSii = dteWrapperSii.Replace("</DTE>", signatureDte + "</DTE>");

        // Decides the envelope flavour passed to DteBuilder and whom the client copy is addressed
        // to.
        bool isBoleta = DteBuilder.IsBoleta(dte.TipoDte);
        
        // Paso 6: Construir Envio para SII y para Cliente
        Console.WriteLine("  Construyendo XML para SII...");
        // A null override keeps the receptor RUT chosen by DteBuilder for the SII envelope.
        var finalSii = BuildAndSignEnvio(dte, signedDteSii, isBoleta, timestamp, null);

        // Documento cliente: mismo XML firmado (sin cambios sustanciales)
        Console.WriteLine("  Construyendo XML para Cliente...");
        
        // Documento cliente: para boletas va dirigido al RUT del emisor,
        // para los demás DTE al RUT del receptor
        var clientEnvioRutReceptor = isBoleta ? dte.RutEmisor : dte.RutReceptor;
        // Each envelope is signed on its own, because the carátula RUT differs and the envelope
        // signature covers it.
        var finalClient = BuildAndSignEnvio(dte, signedDteSii, isBoleta, timestamp, clientEnvioRutReceptor);

        // Guardar XMLs si se indicó ruta
        if (!string.IsNullOrEmpty(siiOutputPath))
        {
            // Written as ISO-8859-1, the same encoding ProcessFromXml uses to read input files.
            File.WriteAllText(siiOutputPath, finalSii, Encoding.GetEncoding("ISO-8859-1"));
            Console.WriteLine($"  XML SII guardado: {siiOutputPath}");
        }
        if (!string.IsNullOrEmpty(clientOutputPath))
        {
            File.WriteAllText(clientOutputPath, finalClient, Encoding.GetEncoding("ISO-8859-1"));
            Console.WriteLine($"  XML Cliente guardado: {clientOutputPath}");
        }

        // Both strings are returned even when no paths were given, so callers can store or send
        // them themselves.
        return (finalSii, finalClient);
    }

    /// <summary>
    /// Genera un solo EnvioBOLETA con múltiples DTEs firmados (SetDoc).
    /// Cada DTE es individual pero van juntos en un EnvioBOLETA.
    /// </summary>
    public string ProcessSetBoletas(List<DteDocument> dtes, CafData caf, string outputPath = null)
    {
        // An empty set is rejected, because the envelope metadata below is taken from the first
        // element.
        if (dtes == null || dtes.Count == 0)
            throw new ArgumentException("No hay boletas para enviar.");

        // Shared by every boleta in the set and by the envelope.
        var timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        var setDocBuilder = new StringBuilder();

        // Procesar cada DTE: generar, TED, firmar
        foreach (var dte in dtes)
        {
            // Each DTE is checked against the same CAF, so all of them must be of the CAF's type
            // and within its folio range.
            ValidateInputs(dte, caf);
            var docId = $"F{dte.Folio}T{dte.TipoDte}";

            // Generar documento
            var documento = DteBuilder.BuildDocumento(dte, docId);

            // Generar TED
            var ted = TedGenerator.GenerateTed(dte, caf, timestamp);
            // Same order as ProcessDual: placeholders are filled before signing so that the
            // signature covers the final TED.
            documento = documento
                .Replace("@!TED!@", ted)
                .Replace("@!TIMESTAMP!@", timestamp);

            // Envolver en DTE
            var dteWrapper = $@"<DTE version=""1.0"" xmlns=""http://www.sii.cl/SiiDte"">{documento}</DTE>";

            // Firmar cada DTE
            var signature = _signer.SignXmlElement(dteWrapper, docId);
            // The signature goes inside this DTE's own wrapper, so each DTE in the set verifies
            // independently.
            var signedDte = dteWrapper.Replace("</DTE>", signature + "</DTE>");

            // DTEs are concatenated in list order with no separator and end up inside the single
            // envelope.
            setDocBuilder.Append(signedDte);

            Console.WriteLine($"  ✓ DTE tipo {dte.TipoDte} folio {dte.Folio} firmado");
        }

        // Metadatos
        var firstDte = dtes[0];
        // The envelope type follows the first DTE only.
        bool isBoleta = DteBuilder.IsBoleta(firstDte.TipoDte);

        // Construir Envio wrapper para todos los DTEs
        var envio = DteBuilder.BuildEnvioWrapper(firstDte, dtes.Count, isBoleta, null);
        // The count passed above is dtes.Count, so the envelope declares exactly as many documents
        // as were appended.
        envio = envio
            .Replace("@!SET-OF-DTE!@", setDocBuilder.ToString())
            .Replace("@!TIMESTAMP!@", timestamp);

        // Firmar el Envio
        var envioSignature = _signer.SignXmlElement(envio, "SetDoc");
        // The envelope is signed while it still holds the placeholder, and the signature is then
        // put in its place.
        envio = envio.Replace("@!SIGNATURE-ENVIO!@", envioSignature);

        // Guardar si se indicó ruta
        if (!string.IsNullOrEmpty(outputPath))
        {
            // Unlike ProcessDual, this result is written exactly as assembled, without going
            // through FormatXml.
            File.WriteAllText(outputPath, envio, Encoding.GetEncoding("ISO-8859-1"));
            Console.WriteLine($"  EnvioBOLETA del set guardado: {outputPath}");
        }

        return envio;
    }

    /// <summary>
    /// Builds a one-document envelope around an already signed DTE; rutReceptorOverride, when not
    /// null, replaces the carátula receptor RUT.
    /// </summary>
    private string BuildAndSignEnvio(DteDocument dte, string signedDteXml, bool isBoleta, string timestamp, string rutReceptorOverride)
    {
        // The 1 is the document count declared in the envelope.
        var envio = DteBuilder.BuildEnvioWrapper(dte, 1, isBoleta, rutReceptorOverride);
        envio = envio
            .Replace("@!SET-OF-DTE!@", signedDteXml)
            .Replace("@!TIMESTAMP!@", timestamp);

        // Must run after both placeholders are filled, since the "SetDoc" signature covers the
        // inserted DTE and the timestamp.
        var envioSignature = _signer.SignXmlElement(envio, "SetDoc");
        envio = envio.Replace("@!SIGNATURE-ENVIO!@", envioSignature);

        // Returns the envelope exactly as signed; any whitespace change here would alter content
        // that the signatures cover.
        return FormatXml(envio);
    }

    /// <summary>
    /// Procesa un DTE desde un XML existente.
    /// </summary>
    public string ProcessFromXml(string dteXmlPath, CafData caf, string outputPath = null)
    {
        // Read as ISO-8859-1 to match how this class writes files.
        var xmlContent = File.ReadAllText(dteXmlPath, Encoding.GetEncoding("ISO-8859-1"));
        // The parsed document still goes through ValidateInputs inside Process, so an input with
        // no Caratula fails there.
        var dte = ParseDteFromXml(xmlContent);
        return Process(dte, caf, outputPath);
    }

    /// <summary>
    /// Parsea un XML DTE existente y extrae los datos como DteDocument.
    /// </summary>
    private DteDocument ParseDteFromXml(string xmlContent)
    {
        var doc = new XmlDocument();
        // Whitespace is preserved so that text values come back exactly as written.
        doc.PreserveWhitespace = true;
        doc.LoadXml(xmlContent);

        var nsMgr = new XmlNamespaceManager(doc.NameTable);
        nsMgr.AddNamespace("sii", "http://www.sii.cl/SiiDte");

        var dte = new DteDocument();
        // Tries the SII namespace first and then no namespace; "//" returns the first Documento
        // anywhere, including one nested in an envelope.
        var documento = doc.SelectSingleNode("//sii:Documento", nsMgr)
                        ?? doc.SelectSingleNode("//Documento");
        // Without a Documento node, the relative paths below are evaluated from the root element
        // instead.
        if (documento == null)
        {
            // Intentar desde raíz
            documento = doc.DocumentElement;
        }
        if (documento == null)
            throw new InvalidOperationException("No se encontró el nodo Documento en el XML.");

        // Encabezado/IdDoc
        dte.TipoDte = GetIntValue(documento, "Encabezado/IdDoc/TipoDTE", nsMgr);
        // Missing numeric fields become 0 through GetIntValue, so a missing Folio is caught later
        // by the Folio > 0 check.
        dte.Folio = GetIntValue(documento, "Encabezado/IdDoc/Folio", nsMgr);
        dte.FechaEmision = GetTextValue(documento, "Encabezado/IdDoc/FchEmis", nsMgr);
        // Emisor
        dte.RutEmisor = GetTextValue(documento, "Encabezado/Emisor/RUTEmisor", nsMgr);
        dte.RazonSocialEmisor = GetTextValue(documento, "Encabezado/Emisor/RznSoc", nsMgr);
        // Accepts either element name for the business name, and likewise for the line of business
        // below.
        if (string.IsNullOrEmpty(dte.RazonSocialEmisor))
            dte.RazonSocialEmisor = GetTextValue(documento, "Encabezado/Emisor/RznSocEmisor", nsMgr);
        dte.GiroEmisor = GetTextValue(documento, "Encabezado/Emisor/GiroEmis", nsMgr);
        if (string.IsNullOrEmpty(dte.GiroEmisor))
            dte.GiroEmisor = GetTextValue(documento, "Encabezado/Emisor/GiroEmisor", nsMgr);
        dte.DireccionEmisor = GetTextValue(documento, "Encabezado/Emisor/DirOrigen", nsMgr);
        dte.ComunaEmisor = GetTextValue(documento, "Encabezado/Emisor/CmnaOrigen", nsMgr);
        dte.CiudadEmisor = GetTextValue(documento, "Encabezado/Emisor/CiudadOrigen", nsMgr);
        var acteco = GetTextValue(documento, "Encabezado/Emisor/Acteco", nsMgr);
        // Parsed only when present; non-numeric text throws FormatException.
        if (!string.IsNullOrEmpty(acteco))
            dte.ActividadEconomicaEmisor = int.Parse(acteco);

        // Receptor
        dte.RutReceptor = GetTextValue(documento, "Encabezado/Receptor/RUTRecep", nsMgr);
        dte.RazonSocialReceptor = GetTextValue(documento, "Encabezado/Receptor/RznSocRecep", nsMgr);
        dte.GiroReceptor = GetTextValue(documento, "Encabezado/Receptor/GiroRecep", nsMgr);
        dte.DireccionReceptor = GetTextValue(documento, "Encabezado/Receptor/DirRecep", nsMgr);
        dte.ComunaReceptor = GetTextValue(documento, "Encabezado/Receptor/CmnaRecep", nsMgr);
        dte.CiudadReceptor = GetTextValue(documento, "Encabezado/Receptor/CiudadRecep", nsMgr);

        // Totales
        var mntNeto = GetTextValue(documento, "Encabezado/Totales/MntNeto", nsMgr);
        // Optional totals stay at their defaults when absent, whereas MntTotal below always gets a
        // value, 0 when missing.
        if (!string.IsNullOrEmpty(mntNeto)) dte.MontoNeto = ParseDecimal(mntNeto);

        var iva = GetTextValue(documento, "Encabezado/Totales/TasaIVA", nsMgr);
        if (!string.IsNullOrEmpty(iva)) dte.TasaIva = ParseDecimal(iva);

        var mntExe = GetTextValue(documento, "Encabezado/Totales/MntExe", nsMgr);
        if (!string.IsNullOrEmpty(mntExe)) dte.MontoExento = ParseDecimal(mntExe);

        var mntIva = GetTextValue(documento, "Encabezado/Totales/IVA", nsMgr);
        if (!string.IsNullOrEmpty(mntIva)) dte.MontoIva = ParseDecimal(mntIva);

        dte.MontoTotal = GetDecimalValue(documento, "Encabezado/Totales/MntTotal", nsMgr);

        // Detalle
        var detalleNodes = documento.SelectNodes("Detalle");
        // Tries unprefixed Detalle children first, then the SII namespace; the same pattern is
        // used for Referencia.
        if (detalleNodes == null || detalleNodes.Count == 0)
            detalleNodes = documento.SelectNodes("sii:Detalle", nsMgr);
        if (detalleNodes != null)
        {
            foreach (XmlNode detNode in detalleNodes)
            {
                var item = new DteItem
                {
                    NombreItem = GetTextValue(detNode, "NmbItem", nsMgr),
                    DescripcionItem = GetTextValue(detNode, "DscItem", nsMgr)
                };

                var qty = GetTextValue(detNode, "QtyItem", nsMgr);
                // Quantities are parsed with invariant culture, so "2.5" means two and a half.
                if (!string.IsNullOrEmpty(qty)) item.Cantidad = double.Parse(qty, System.Globalization.CultureInfo.InvariantCulture);

                item.UnidadMedida = GetTextValue(detNode, "UnmdItem", nsMgr);

                var precio = GetTextValue(detNode, "PrcItem", nsMgr);
                if (!string.IsNullOrEmpty(precio)) item.PrecioUnitario = ParseDecimal(precio);

                var monto = GetTextValue(detNode, "MontoItem", nsMgr);
                if (!string.IsNullOrEmpty(monto)) item.MontoItem = ParseDecimal(monto);

                // CdgItem
                item.TipoCodigo = GetTextValue(detNode, "CdgItem/TpoCodigo", nsMgr);
                item.ValorCodigo = GetTextValue(detNode, "CdgItem/VlrCodigo", nsMgr);

                var indExe = GetTextValue(detNode, "IndExe", nsMgr);
                // Only the exact text "1" marks an item as exempt; a missing IndExe gives an empty
                // string and therefore false.
                item.Exento = (indExe == "1");

                dte.Items.Add(item);
            }
        }

        // Referencias
        var refNodes = documento.SelectNodes("Referencia");
        if (refNodes == null || refNodes.Count == 0)
            refNodes = documento.SelectNodes("sii:Referencia", nsMgr);
        if (refNodes != null)
        {
            foreach (XmlNode refNode in refNodes)
            {
                var refDoc = new DteReferencia
                {
                    TpoDocRef = GetTextValue(refNode, "TpoDocRef", nsMgr),
                    FolioRef = GetTextValue(refNode, "FolioRef", nsMgr),
                    FchRef = GetTextValue(refNode, "FchRef", nsMgr),
                    RazonRef = GetTextValue(refNode, "RazonRef", nsMgr),
                    CodRef = GetTextValue(refNode, "CodRef", nsMgr)
                };

                var nroLin = GetTextValue(refNode, "NroLinRef", nsMgr);
                // NroLinRef is optional and stays at its default when absent.
                if (!string.IsNullOrEmpty(nroLin))
                    refDoc.NroLinRef = int.Parse(nroLin);

                dte.Referencias.Add(refDoc);
            }
        }

        // Otros campos del Encabezado/IdDoc
        var mntBruto = GetTextValue(documento, "Encabezado/IdDoc/MntBruto", nsMgr);
        // Parsed with int.Parse, so a decimal value such as "1.0" throws.
        if (!string.IsNullOrEmpty(mntBruto)) dte.MntBruto = int.Parse(mntBruto);

        // En un envío del SII la fecha y el número de resolución y el RutEnvia van en la Carátula.
        var caratula = doc.SelectSingleNode("//sii:Caratula", nsMgr) ?? doc.SelectSingleNode("//Caratula");
        // Without a Caratula, FechaResolucion stays unset and the later validation rejects the
        // document.
        if (caratula != null)
        {
            dte.FechaResolucion = GetTextValue(caratula, "FchResol", nsMgr);
            // 0 when NroResol is absent.
            dte.NumeroResolucion = GetIntValue(caratula, "NroResol", nsMgr);
            dte.RutEnvia = GetTextValue(caratula, "RutEnvia", nsMgr);
        }

        return dte;
    }

    private void ValidateInputs(DteDocument dte, CafData caf)
    {
        // The RUT is only checked for presence here, not for format.
        if (string.IsNullOrEmpty(dte.RutEmisor))
            throw new ArgumentException("RUT del emisor es requerido.");

        // Catches the 0 that GetIntValue returns for a missing folio.
        if (dte.Folio <= 0)
            throw new ArgumentException("Folio debe ser mayor a 0.");

        // Inclusive range: with a CAF from 1 to 100, folio 100 passes and folio 101 throws.
        if (dte.Folio < caf.FolioDesde || dte.Folio > caf.FolioHasta)
            throw new ArgumentException(
                $"Folio {dte.Folio} fuera del rango autorizado ({caf.FolioDesde}-{caf.FolioHasta}).");

        // The TED is stamped with this CAF, so the document type must match it.
        if (dte.TipoDte != caf.TipoDte)
            throw new ArgumentException(
                $"Tipo DTE del documento ({dte.TipoDte}) no coincide con el CAF ({caf.TipoDte}).");

        // ParseDteFromXml reads FechaResolucion from the envelope's Caratula, so a bare Documento
        // without one fails here.
        if (string.IsNullOrEmpty(dte.FechaResolucion))
            throw new ArgumentException(
                "FchResol (fecha de resolución SII) es requerida. Use --fch-resol YYYY-MM-DD");

        if (string.IsNullOrEmpty(dte.FechaEmision))
            throw new ArgumentException("FchEmis (fecha de emisión) es requerida.");

        // Missing items only print a warning; processing continues.
        if (dte.Items.Count == 0)
            Console.WriteLine("  ADVERTENCIA: No se encontraron ítems (Detalle) en el documento.");
    }

    #region XML Helpers

    /// <summary>
    /// Obtiene el texto de un nodo por XPath. Maneja automáticamente el default namespace
    /// del SII razón por la cual el XPath se vuelve nulo sin el prefijo 'sii'.
    /// </summary>
    private static string GetTextValue(XmlNode parent, string xpath, XmlNamespaceManager nsMgr)
    {
        // The plain path works for documents without a namespace; for SII documents the default
        // namespace makes it find nothing.
        var node = parent.SelectSingleNode(xpath);
        if (node != null) return node.InnerText;

        // XPath usa / como separador de nombres de nodo. Nombramos todos con sii:
        var nsXpath = string.Join("/", xpath.Split('/').Select(p => "sii:" + p));
        // Prefixes each step, e.g. "Encabezado/IdDoc/Folio" becomes
        // "sii:Encabezado/sii:IdDoc/sii:Folio".
        node = parent.SelectSingleNode(nsXpath, nsMgr);

        // Returns an empty string rather than null, so callers can test with string.IsNullOrEmpty.
        return node?.InnerText ?? string.Empty;
    }

    private static int GetIntValue(XmlNode parent, string xpath, XmlNamespaceManager nsMgr)
    {
        var text = GetTextValue(parent, xpath, nsMgr);
        // Parsed with the current culture; non-integer text throws.
        return !string.IsNullOrEmpty(text) ? int.Parse(text) : 0;
    }

    private static long GetLongValue(XmlNode parent, string xpath, XmlNamespaceManager nsMgr)
    {
        var text = GetTextValue(parent, xpath, nsMgr);
        // Parsed as decimal and then truncated, e.g. "1500.9" gives 1500.
        return !string.IsNullOrEmpty(text) ? (long)ParseDecimal(text) : 0;
    }

    private static decimal GetDecimalValue(XmlNode parent, string xpath, XmlNamespaceManager nsMgr)
    {
        var text = GetTextValue(parent, xpath, nsMgr);
        // Missing or empty text gives zero rather than an exception.
        return !string.IsNullOrEmpty(text) ? ParseDecimal(text) : decimal.Zero;
    }

    private static decimal ParseDecimal(string val)
    {
        // NumberStyles.Any with invariant culture accepts "1,234.50" as 1234.50, using the comma
        // as a thousands separator.
        return decimal.Parse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatXml(string xml)
    {
        // Returns the input unchanged, so the returned envelope matches the signed bytes exactly.
        return xml;
    }

    #endregion
}
