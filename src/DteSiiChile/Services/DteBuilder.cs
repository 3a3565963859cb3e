/*
 * Builds the XML text of one DTE Documento and of the EnvioDTE or EnvioBOLETA envelope by string
 * concatenation, with every element starting on a new CRLF line. BuildDocumento appends the
 * header, detail lines and references in that fixed order, then leaves the tokens @!TED!@ and
 * @!TIMESTAMP!@ in place. BuildEnvioWrapper leaves @!TIMESTAMP!@, @!SET-OF-DTE!@ and
 * @!SIGNATURE-ENVIO!@. This class never fills these tokens, so the caller must substitute them.
 * IsBoleta decides which element names and fields the header gets. Optional elements are written
 * only when their value is non-blank or greater than zero, and free text passes through EscapeXml.
 */
using System.Text;
using System.Globalization;
using DteSiiChile.Models;

namespace DteSiiChile.Services;

public static class DteBuilder
{
    private const string SiiNamespace = "http://www.sii.cl/SiiDte";

    public static string BuildDocumento(DteDocument dte, string documentoId)
    {
        var sb = new StringBuilder();
        // The Documento element carries no xmlns of its own, and documentoId is inserted
        // unescaped.
        sb.Append($"\r\n<Documento ID=\"{documentoId}\">");
        sb.Append(BuildEncabezado(dte));
        sb.Append(BuildDetalle(dte));
        sb.Append(BuildReferencias(dte));
        // The TED token sits after the references and before TmstFirma, so whatever replaces it
        // lands in that position.
        sb.Append("@!TED!@");
        sb.Append("<TmstFirma>@!TIMESTAMP!@</TmstFirma>");
        sb.Append("</Documento>");
        return sb.ToString();
    }

    private static string BuildEncabezado(DteDocument dte)
    {
        var sb = new StringBuilder();
        sb.Append("\r\n<Encabezado>");
        sb.Append("\r\n<IdDoc>");
        sb.Append($"\r\n<TipoDTE>{dte.TipoDte}</TipoDTE>");
        sb.Append($"\r\n<Folio>{dte.Folio}</Folio>");
        sb.Append($"\r\n<FchEmis>{dte.FechaEmision}</FchEmis>");

        // MntBruto is written only for positive values; zero or negative omits it.
        if (dte.MntBruto > 0)
            sb.Append($"\r\n<MntBruto>{dte.MntBruto}</MntBruto>");

        // IndServicio=3 for Boletas
        if (IsBoleta(dte.TipoDte))
            sb.Append("\r\n<IndServicio>3</IndServicio>");

        sb.Append("\r\n</IdDoc>");

        sb.Append("\r\n<Emisor>");
        sb.Append($"\r\n<RUTEmisor>{EscapeXml(dte.RutEmisor)}</RUTEmisor>");

        // Boletas take RznSocEmisor and GiroEmisor and never Acteco; other types take RznSoc,
        // GiroEmis and, when positive, Acteco. Values are trimmed, and whitespace-only ones are
        // omitted.
        if (IsBoleta(dte.TipoDte))
        {
            if (!string.IsNullOrEmpty(dte.RazonSocialEmisor?.Trim()))
                sb.Append($"\r\n<RznSocEmisor>{EscapeXml(dte.RazonSocialEmisor.Trim())}</RznSocEmisor>");
            if (!string.IsNullOrEmpty(dte.GiroEmisor?.Trim()))
                sb.Append($"\r\n<GiroEmisor>{EscapeXml(dte.GiroEmisor.Trim())}</GiroEmisor>");
        }
        else
        {
            if (!string.IsNullOrEmpty(dte.RazonSocialEmisor?.Trim()))
                sb.Append($"\r\n<RznSoc>{EscapeXml(dte.RazonSocialEmisor.Trim())}</RznSoc>");
            if (!string.IsNullOrEmpty(dte.GiroEmisor?.Trim()))
                sb.Append($"\r\n<GiroEmis>{EscapeXml(dte.GiroEmisor.Trim())}</GiroEmis>");
            if (dte.ActividadEconomicaEmisor > 0)
                sb.Append($"\r\n<Acteco>{dte.ActividadEconomicaEmisor}</Acteco>");
        }

        if (!string.IsNullOrEmpty(dte.DireccionEmisor?.Trim()))
            sb.Append($"\r\n<DirOrigen>{EscapeXml(dte.DireccionEmisor.Trim())}</DirOrigen>");
        if (!string.IsNullOrEmpty(dte.ComunaEmisor?.Trim()))
            sb.Append($"\r\n<CmnaOrigen>{EscapeXml(dte.ComunaEmisor.Trim())}</CmnaOrigen>");
        if (!string.IsNullOrEmpty(dte.CiudadEmisor?.Trim()))
            sb.Append($"\r\n<CiudadOrigen>{EscapeXml(dte.CiudadEmisor.Trim())}</CiudadOrigen>");
        sb.Append("\r\n</Emisor>");

        sb.Append("\r\n<Receptor>");
        // RUTRecep is always written, even when empty, and unlike the optional receptor fields it
        // is not trimmed.
        sb.Append($"\r\n<RUTRecep>{EscapeXml(dte.RutReceptor)}</RUTRecep>");
        if (!string.IsNullOrEmpty(dte.RazonSocialReceptor?.Trim()))
            sb.Append($"\r\n<RznSocRecep>{EscapeXml(dte.RazonSocialReceptor.Trim())}</RznSocRecep>");

        if (!IsBoleta(dte.TipoDte))
        {
            // GiroRecep only for DTE
            if (!string.IsNullOrEmpty(dte.GiroReceptor?.Trim()))
                sb.Append($"\r\n<GiroRecep>{EscapeXml(dte.GiroReceptor.Trim())}</GiroRecep>");
        }

        if (!string.IsNullOrEmpty(dte.DireccionReceptor?.Trim()))
            sb.Append($"\r\n<DirRecep>{EscapeXml(dte.DireccionReceptor.Trim())}</DirRecep>");
        if (!string.IsNullOrEmpty(dte.ComunaReceptor?.Trim()))
            sb.Append($"\r\n<CmnaRecep>{EscapeXml(dte.ComunaReceptor.Trim())}</CmnaRecep>");
        if (!string.IsNullOrEmpty(dte.CiudadReceptor?.Trim()))
            sb.Append($"\r\n<CiudadRecep>{EscapeXml(dte.CiudadReceptor.Trim())}</CiudadRecep>");
        sb.Append("\r\n</Receptor>");

        // Totales is always present, but only fields with values are populated
        sb.Append("\r\n<Totales>");
        // Amounts go through RoundUp, e.g. a net of 1000.2 is written as 1001. MntTotal is written
        // even when zero; the other totals are written only when positive.
        if (dte.MontoNeto > 0)
            sb.Append($"\r\n<MntNeto>{RoundUp(dte.MontoNeto)}</MntNeto>");
        if (dte.MontoExento > 0)
            sb.Append($"\r\n<MntExe>{RoundUp(dte.MontoExento)}</MntExe>");
        // TasaIVA is left out for boletas and also goes through RoundUp, so a rate of 19 stays 19
        // but 19.5 would become 20.
        if (!IsBoleta(dte.TipoDte) && dte.TasaIva > 0)
            sb.Append($"\r\n<TasaIVA>{RoundUp(dte.TasaIva)}</TasaIVA>");
        if (dte.MontoIva > 0)
            sb.Append($"\r\n<IVA>{RoundUp(dte.MontoIva)}</IVA>");
        sb.Append($"\r\n<MntTotal>{RoundUp(dte.MontoTotal)}</MntTotal>");
        sb.Append("\r\n</Totales>");
        sb.Append("\r\n</Encabezado>");
        return sb.ToString();
    }

    private static string BuildDetalle(DteDocument dte)
    {
        var sb = new StringBuilder();
        // Line numbers start at 1 and follow the order of Items; with no items the method returns
        // an empty string.
        int nroLinDet = 1;
        foreach (var item in dte.Items)
        {
            sb.Append("\r\n<Detalle>");
            sb.Append($"\r\n<NroLinDet>{nroLinDet++}</NroLinDet>");
            // CdgItem must come after NroLinDet but before IndExe per xsd:dteType sequence
            if (!string.IsNullOrEmpty(item.TipoCodigo?.Trim()) && !string.IsNullOrEmpty(item.ValorCodigo?.Trim()))
            {
                sb.Append("\r\n<CdgItem>");
                sb.Append($"\r\n<TpoCodigo>{EscapeXml(item.TipoCodigo.Trim())}</TpoCodigo>");
                sb.Append($"\r\n<VlrCodigo>{EscapeXml(item.ValorCodigo.Trim())}</VlrCodigo>");
                sb.Append("\r\n</CdgItem>");
            }
            if (item.Exento)
                sb.Append("\r\n<IndExe>1</IndExe>");
            // NmbItem is always present; a null name becomes an empty element.
            sb.Append($"\r\n<NmbItem>{EscapeXml(item.NombreItem?.Trim() ?? "")}</NmbItem>");
            if (!string.IsNullOrEmpty(item.DescripcionItem?.Trim()))
                sb.Append($"\r\n<DscItem>{EscapeXml(item.DescripcionItem.Trim())}</DscItem>");
            // Invariant culture keeps the decimal point as '.', so 2.5 never appears as "2,5"
            // whatever the thread culture.
            if (item.Cantidad > 0)
                sb.Append($"\r\n<QtyItem>{item.Cantidad.ToString(CultureInfo.InvariantCulture)}</QtyItem>");
            if (!string.IsNullOrEmpty(item.UnidadMedida?.Trim()))
                sb.Append($"\r\n<UnmdItem>{EscapeXml(item.UnidadMedida.Trim())}</UnmdItem>");
            // The unit price keeps up to six decimals through Fmt, while MontoItem below is
            // rounded up to a whole number.
            if (item.PrecioUnitario > 0)
                sb.Append($"\r\n<PrcItem>{Fmt(item.PrecioUnitario)}</PrcItem>");
            sb.Append($"\r\n<MontoItem>{RoundUp(item.MontoItem)}</MontoItem>");
            sb.Append("\r\n</Detalle>");
        }
        return sb.ToString();
    }

    public static string BuildEnvioWrapper(DteDocument dte, int dteCount, bool isBoleta,
        string? rutReceptorOverride = null)
    {
        // isBoleta is passed in separately and is not checked against dte.TipoDte.
        var rootTag = isBoleta ? "EnvioBOLETA" : "EnvioDTE";
        var xsdFile = isBoleta ? "EnvioBOLETA_v11.xsd" : "EnvioDTE_v10.xsd";
        // Without an override the receptor RUT defaults to the fixed value 60803000-K.
        var rutReceptor = rutReceptorOverride ?? "60803000-K";

        var sb = new StringBuilder();
        // The declaration names ISO-8859-1, but the result is still a .NET string; encoding the
        // bytes to match is up to whoever writes it out.
        sb.Append($"<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\r\n");
        sb.Append($"<{rootTag} version=\"1.0\" xmlns=\"{SiiNamespace}\" ");
        sb.Append($"xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ");
        sb.Append($"xsi:schemaLocation=\"{SiiNamespace} {xsdFile}\">");
        sb.Append("\r\n<SetDTE ID=\"SetDoc\">");
        sb.Append("\r\n<Caratula version=\"1.0\">");
        sb.Append($"\r\n<RutEmisor>{EscapeXml(dte.RutEmisor)}</RutEmisor>");
        sb.Append($"\r\n<RutEnvia>{EscapeXml(dte.RutEnvia)}</RutEnvia>");
        sb.Append($"\r\n<RutReceptor>{EscapeXml(rutReceptor)}</RutReceptor>");
        sb.Append($"\r\n<FchResol>{EscapeXml(dte.FechaResolucion)}</FchResol>");
        sb.Append($"\r\n<NroResol>{dte.NumeroResolucion}</NroResol>");
        sb.Append($"\r\n<TmstFirmaEnv>@!TIMESTAMP!@</TmstFirmaEnv>");
        sb.Append("\r\n<SubTotDTE>");
        // A single SubTotDTE is written, taking the type of the passed document and dteCount as
        // its count.
        sb.Append($"\r\n<TpoDTE>{dte.TipoDte}</TpoDTE>");
        sb.Append($"\r\n<NroDTE>{dteCount}</NroDTE>");
        sb.Append("\r\n</SubTotDTE>");
        sb.Append("\r\n</Caratula>");
        sb.Append("\r\n@!SET-OF-DTE!@");
        sb.Append("\r\n</SetDTE>");
        sb.Append("\r\n@!SIGNATURE-ENVIO!@");
        sb.Append($"\r\n</{rootTag}>");
        return sb.ToString();
    }

    private static string BuildReferencias(DteDocument dte)
    {
        // No references yields an empty string, so nothing is inserted between the detail lines
        // and the TED token.
        if (dte.Referencias.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (var refItem in dte.Referencias)
        {
            sb.Append("\r\n<Referencia>");
            // NroLinRef is written as stored, with no renumbering.
            sb.Append($"\r\n<NroLinRef>{refItem.NroLinRef}</NroLinRef>");
            if (!string.IsNullOrEmpty(refItem.TpoDocRef?.Trim()))
                sb.Append($"\r\n<TpoDocRef>{EscapeXml(refItem.TpoDocRef.Trim())}</TpoDocRef>");
            if (!string.IsNullOrEmpty(refItem.FolioRef?.Trim()))
                sb.Append($"\r\n<FolioRef>{EscapeXml(refItem.FolioRef.Trim())}</FolioRef>");
            if (!string.IsNullOrEmpty(refItem.FchRef?.Trim()))
                sb.Append($"\r\n<FchRef>{EscapeXml(refItem.FchRef.Trim())}</FchRef>");
            if (!string.IsNullOrEmpty(refItem.CodRef?.Trim()))
                sb.Append($"\r\n<CodRef>{EscapeXml(refItem.CodRef.Trim())}</CodRef>");
            if (!string.IsNullOrEmpty(refItem.RazonRef?.Trim()))
                sb.Append($"\r\n<RazonRef>{EscapeXml(refItem.RazonRef.Trim())}</RazonRef>");
            sb.Append("\r\n</Referencia>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Type 39 and Sii.Tipos.BoletaExenta count as boletas; every other type is treated as a
    /// regular DTE.
    /// </summary>
    public static bool IsBoleta(int tipoDte) => tipoDte == 39 || tipoDte == Sii.Tipos.BoletaExenta;

    private static string Fmt(decimal value)
    {
        // Whole values print with no decimals, e.g. 1500.00 gives "1500". Other values use up to
        // six decimals with '.', e.g. 12.5 gives "12.5" and 0.1234567 gives "0.123457".
        if (value == Math.Truncate(value))
            return ((long)value).ToString();
        return value.ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ceiling rounds toward positive infinity, so 10.01 gives "11" and -3.5 gives "-3"; values
    /// beyond the range of long make the cast throw OverflowException.
    /// </summary>
    internal static string RoundUp(decimal value) => ((long)Math.Ceiling(value)).ToString();

    internal static string EscapeXml(string value)
    {
        // Null or empty input is returned unchanged, so a null value prints as nothing inside the
        // tag.
        if (string.IsNullOrEmpty(value)) return value;
        // The ampersand is replaced first so the '&' of the entities added afterwards is not
        // escaped again, e.g. A&B<C becomes A&amp;B&lt;C.
        return value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
    }
}
