/*
 * Holds the data of one tax document as settable properties: header, issuer, receiver, totals,
 * cover data for the submission, detail lines and references, with a document-type code constant
 * beside them. TedGenerator reads only part of it: the issuer and receiver RUTs, type, folio,
 * issue date, total, the receiver's name and the first item's name.
 */
namespace DteSiiChile.Models;

/// <summary>
/// Datos de un DTE tal como los leen DteBuilder, TedGenerator y DteProcessor.
/// </summary>
public class DteDocument
{
    public int TipoDte { get; set; }
    public int Folio { get; set; }
    public string FechaEmision { get; set; } = "";
    public int MntBruto { get; set; }

    public string RutEmisor { get; set; } = "";
    public string RazonSocialEmisor { get; set; } = "";
    public string GiroEmisor { get; set; } = "";
    public int ActividadEconomicaEmisor { get; set; }
    public string DireccionEmisor { get; set; } = "";
    public string ComunaEmisor { get; set; } = "";
    public string CiudadEmisor { get; set; } = "";

    public string RutReceptor { get; set; } = "";
    /// <summary>
    /// The timbre keeps only the first 40 characters of this name.
    /// </summary>
    public string RazonSocialReceptor { get; set; } = "";
    public string GiroReceptor { get; set; } = "";
    public string DireccionReceptor { get; set; } = "";
    public string ComunaReceptor { get; set; } = "";
    public string CiudadReceptor { get; set; } = "";

    public decimal MontoNeto { get; set; }
    public decimal MontoExento { get; set; }
    public decimal TasaIva { get; set; }
    public decimal MontoIva { get; set; }
    /// <summary>
    /// The total is decimal; the timbre writes it through DteBuilder.RoundUp into its MNT element.
    /// </summary>
    public decimal MontoTotal { get; set; }

    // Carátula del envío
    public string RutEnvia { get; set; } = "";
    public string FechaResolucion { get; set; } = "";
    public int NumeroResolucion { get; set; }

    /// <summary>
    /// The timbre takes only the first item's name, cut to 40 characters; with no items its IT1
    /// element is empty.
    /// </summary>
    public List<DteItem> Items { get; set; } = new();
    public List<DteReferencia> Referencias { get; set; } = new();
}

public class DteItem
{
    public string TipoCodigo { get; set; } = "";
    public string ValorCodigo { get; set; } = "";
    public bool Exento { get; set; }
    public string NombreItem { get; set; } = "";
    public string DescripcionItem { get; set; } = "";
    public double Cantidad { get; set; }
    public string UnidadMedida { get; set; } = "";
    public decimal PrecioUnitario { get; set; }
    public decimal MontoItem { get; set; }
}

public class DteReferencia
{
    public int NroLinRef { get; set; }
    public string TpoDocRef { get; set; } = "";
    public string FolioRef { get; set; } = "";
    public string FchRef { get; set; } = "";
    public string CodRef { get; set; } = "";
    public string RazonRef { get; set; } = "";
}

/// <summary>Códigos de tipo de documento del SII.</summary>
public static class Sii
{
    public static class Tipos
    {
        public const int BoletaExenta = 41;
    }
}
