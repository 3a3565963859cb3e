namespace DteSiiChile.Models;

/// <summary>
/// Código de Autorización de Folios leído por CafParser. DaXml y CafXml guardan los nodos tal como
/// venían en el archivo, porque el SII firmó esos bytes.
/// </summary>
public class CafData
{
    public string RutEmisor { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public int TipoDte { get; set; }
    public int FolioDesde { get; set; }
    public int FolioHasta { get; set; }
    public string FechaAutorizacion { get; set; } = "";
    public int Idk { get; set; }

    public string RsaPublicKeyModulus { get; set; } = "";
    public string RsaPublicKeyExponent { get; set; } = "";
    public string FirmaCAF { get; set; } = "";
    public string AlgoritmoFirmaCAF { get; set; } = "";

    // Llave privada del CAF: PEM, o sus partes en Base64.
    public string RsaPrivateKeyPem { get; set; } = "";
    public string RsaPrivateKeyModulus { get; set; } = "";
    public string RsaPrivateKeyExponent { get; set; } = "";
    public string RsaPrivateKeyD { get; set; } = "";
    public string RsaPrivateKeyP { get; set; } = "";
    public string RsaPrivateKeyQ { get; set; } = "";

    public string DaXml { get; set; } = "";
    public string CafXml { get; set; } = "";
}
