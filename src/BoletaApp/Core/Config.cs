/*
 * Holds the issuer's identity data and the app's settings: certificate, environment, CAF file and
 * folio range, next folio, print width and a lock tied to a RUT. Derived properties report
 * readiness from these values, and some of them check the file system.
 */
namespace BoletaApp.Core;

public class EmisorConfig
{
    public string Rut { get; set; } = "";
    public string RutEnvia { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public string Giro { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Comuna { get; set; } = "";
    public string Ciudad { get; set; } = "";
    public int Acteco { get; set; }
    public string Correo { get; set; } = "";
    public string Telefono { get; set; } = "";
    public int NroResol { get; set; }
    public string FchResol { get; set; } = "2011-01-14";
    public string LogoPath { get; set; } = "";
}

public class AppSettings
{
    public string PfxPath { get; set; } = "";
    public string PfxPassword { get; set; } = "";
    public string Ambiente { get; set; } = "prod";
    public string CafPath { get; set; } = "";
    public int CafTipo { get; set; }
    public int FolioDesde { get; set; }
    public int FolioHasta { get; set; }
    public int ProximoFolio { get; set; }
    public int AnchoMm { get; set; } = 58;

    /// <summary>
    /// The comparison is exact and case-sensitive, so "Prod" or an empty string counts as
    /// non-production.
    /// </summary>
    public bool IsProduction => Ambiente == "prod";

    public bool LockByLicense { get; set; }
    public string LockedRut { get; set; } = "";
    public string AdminPinHash { get; set; } = "";
    /// <summary>
    /// Depends only on LockedRut being non-blank, not on LockByLicense.
    /// </summary>
    public bool HayLock => !string.IsNullOrWhiteSpace(LockedRut);

    /// <summary>
    /// Counts the inclusive remaining range. For example, FolioHasta 100 and ProximoFolio 91 give
    /// 10. With FolioHasta 0 it reports 0, and once ProximoFolio passes FolioHasta + 1 the result
    /// goes negative.
    /// </summary>
    public int FoliosDisponibles => FolioHasta > 0 ? FolioHasta - ProximoFolio + 1 : 0;
    public bool HayCert => !string.IsNullOrEmpty(PfxPath) && File.Exists(PfxPath);
    /// <summary>
    /// Like HayCert, this calls File.Exists on every read. It also requires a nonzero upper folio
    /// bound.
    /// </summary>
    public bool HayCaf => FolioHasta > 0 && !string.IsNullOrEmpty(CafPath) && File.Exists(CafPath);
}
