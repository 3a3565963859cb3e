namespace DteSiiChile.Services;

/// <summary>Respuesta de un envío al SII, tal como la lee SiiClient.ParseSiiResponse.</summary>
public class SiiResponse
{
    public int StatusCode { get; set; }
    public string RawResponse { get; set; } = "";
    public string TrackId { get; set; } = "";
    public string Estado { get; set; } = "";
    public string Glosa { get; set; } = "";
    public bool Success { get; set; }
}

/// <summary>Resultado de SiiClient.SolicitarFoliosAsync: el rango obtenido y dónde quedó el CAF.</summary>
public class FolioSolicitudResult
{
    public int TipoDocto { get; set; }
    public int FolioDesde { get; set; }
    public int FolioHasta { get; set; }
    public string Archivo { get; set; } = "";
}
