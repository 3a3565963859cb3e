/*
 * Keeps the issuer data, the settings and the emission history in one shared instance, and runs
 * every operation on them: loading a CAF file or requesting one from the SII, loading or removing
 * the .pfx certificate, locking the app to a RUT by PIN or by license, computing totals and
 * emitting a boleta. Load has to run first, because every method reads Emisor, Settings and
 * Historial, and each mutator saves the object it changed right after changing it. Emission
 * validates the input and the configuration, builds the DTE, signs and stamps it with the CAF and
 * sends it. It then advances the next folio on success and records the attempt in the history.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DteSiiChile.Models;
using DteSiiChile.Services;

namespace BoletaApp.Core;

public class BoletaService
{
    /// <summary>
    /// A single shared instance, so every caller reads and changes the same Emisor, Settings and
    /// Historial.
    /// </summary>
    public static BoletaService Instance { get; } = new BoletaService();

    private const string EmisorFile = "emisor.json";
    private const string SettingsFile = "settings.json";
    private const string HistoryFile = "historial.json";
    private const string RutReceptorConsumidor = "66666666-6"; // consumidor final

    /// <summary>
    /// These start as empty defaults, so a call made before Load works against blank configuration.
    /// </summary>
    public EmisorConfig Emisor { get; private set; } = new();
    public AppSettings Settings { get; private set; } = new();
    public List<BoletaRecord> Historial { get; private set; } = new();

    /// <summary>
    /// Replaces all three objects and passes a fresh default to AppStore for each file. A reference
    /// taken to an old object before this call is no longer the one that gets saved.
    /// </summary>
    public void Load()
    {
        Emisor = AppStore.Load(EmisorFile, new EmisorConfig());
        Settings = AppStore.Load(SettingsFile, new AppSettings());
        Historial = AppStore.Load(HistoryFile, new List<BoletaRecord>());
    }

    /// <summary>
    /// Each save writes the whole object to its own file, so callers must save after every change
    /// they want kept.
    /// </summary>
    public void SaveEmisor() => AppStore.Save(EmisorFile, Emisor);
    public void SaveSettings() => AppStore.Save(SettingsFile, Settings);
    public void SaveHistorial() => AppStore.Save(HistoryFile, Historial);

    // ---------- CAF cargado desde archivo ----------
    public string CargarCaf(string sourcePath)
    {
        // Reads the whole file into memory and takes the same path as content that arrives as
        // bytes.
        var bytes = File.ReadAllBytes(sourcePath);
        return CargarCafDesdeBytes(bytes);
    }

    // ---------- CAF cargado desde bytes (para URIs de Android) ----------
    public string CargarCafDesdeBytes(byte[] content)
    {
        // The directory is created first because both the temporary file and the final copy are
        // written there.
        Directory.CreateDirectory(AppStore.DataDir);

        // Save temp file for parsing
        var tempPath = Path.Combine(AppStore.DataDir, "caf_tmp.xml");
        // CafParser.Parse takes a path, so the bytes go to a temporary file before parsing. A
        // parse failure throws before any setting changes.
        File.WriteAllBytes(tempPath, content);

        var info = CafParser.Parse(tempPath);

        // Save as caf_{tipo}.xml
        var dest = Path.Combine(AppStore.DataDir, $"caf_{info.TipoDte}.xml");
        // Overwrites any earlier CAF of the same type; ProximoFolio goes past the folios of this
        // range that the history shows as sent, so a reloaded file does not offer them again.
        File.Copy(tempPath, dest, true);
        // A failure to delete the temporary file is ignored, because the CAF has already been
        // copied to its final name.
        try { File.Delete(tempPath); } catch { }

        Settings.CafPath = dest;
        Settings.CafTipo = info.TipoDte;
        Settings.FolioDesde = info.FolioDesde;
        Settings.FolioHasta = info.FolioHasta;
        // Example: for range 1-100 with folios 1 to 5 sent in the history this gives 6, and with
        // none sent it gives FolioDesde, which is 1. Records with an empty TrackId, of another
        // type or outside the range do not count.
        Settings.ProximoFolio = Historial.Where(r => r.Tipo == info.TipoDte && !string.IsNullOrEmpty(r.TrackId) && r.Folio >= info.FolioDesde && r.Folio <= info.FolioHasta)
            .Select(r => r.Folio + 1).DefaultIfEmpty(info.FolioDesde).Max();
        SaveSettings();
        return $"CAF tipo {info.TipoDte} cargado: folios {info.FolioDesde}-{info.FolioHasta}";
    }

    // ---------- Pedir folios al SII ----------
    public async Task<string> PedirFoliosAsync(int cantidad, int tipo = 39)
    {
        // These checks throw, unlike EmitirAsync, which returns a failed result. The license and
        // RUT checks run before any certificate is read or any request is made.
        if (!Settings.HayCert)
            throw new Exception("Falta el certificado (.pfx). Cárgalo primero en Configuración.");
        if (string.IsNullOrWhiteSpace(Emisor.Rut))
            throw new Exception("Falta el RUT del emisor. Complétalo en Configuración.");
        if (!LicenseConfig.CanOperate(Settings))
            throw new Exception("Esta app requiere una licencia. Importa el archivo .lic que te entregaron en Configuración → \"Importar licencia\".");
        if (!LicenseConfig.RutMatches(Settings, Emisor.Rut))
            throw new Exception("Esta aplicación está habilitada solo para el RUT " + LicenseConfig.EffectiveLock(Settings) + ".");
        if (cantidad <= 0)
            throw new Exception("La cantidad de folios debe ser mayor que 0.");

        // The certificate is disposed when the method returns, after the request has finished.
        using var cert = CertLoader.Load(File.ReadAllBytes(Settings.PfxPath), Settings.PfxPassword);
        var client = new SiiClient(cert, Settings.IsProduction);

        Directory.CreateDirectory(AppStore.DataDir);
        // The requested CAF gets the same caf_{tipo}.xml name that CargarCafDesdeBytes uses, so it
        // replaces any earlier file of that type.
        var dest = Path.Combine(AppStore.DataDir, $"caf_{tipo}.xml");
        var result = await client.SolicitarFoliosAsync(Emisor.Rut, tipo, cantidad, dest);

        Settings.CafPath = dest;
        Settings.CafTipo = tipo;
        Settings.FolioDesde = result.FolioDesde;
        Settings.FolioHasta = result.FolioHasta;
        // A newly granted range starts at its first folio, without consulting the history as
        // loading a file does.
        Settings.ProximoFolio = result.FolioDesde;
        SaveSettings();
        // The count is inclusive: folios 101-150 give 50.
        return $"CAF tipo {tipo} obtenido: folios {result.FolioDesde}-{result.FolioHasta} ({result.FolioHasta - result.FolioDesde + 1}).";
    }

    // ---------- Certificado cargado desde archivo ----------
    public void CargarCertificado(string sourcePath, string password)
    {
        var bytes = File.ReadAllBytes(sourcePath);
        CargarCertificadoDesdeBytes(bytes, password);
    }

    // ---------- Certificado cargado desde bytes (para URIs de Android) ----------
    public void CargarCertificadoDesdeBytes(byte[] bytes, string password)
    {
        // If the bytes or the password do not open, Load throws here, before anything is written
        // or any setting changes.
        using var cert = CertLoader.Load(bytes, password); // valida antes de guardar
        Directory.CreateDirectory(AppStore.DataDir);
        var dest = Path.Combine(AppStore.DataDir, "certificado.pfx");
        // Overwrites any earlier certificate stored under the same fixed name.
        File.WriteAllBytes(dest, bytes);

        Settings.PfxPath = dest;
        Settings.PfxPassword = password;
        SaveSettings();
    }

    // ---------- Amarre del emisor (PIN configurable) ----------

    public string RutAmarrado  => LicenseConfig.EffectiveLock(Settings);
    /// <summary>
    /// These read the lock state from LicenseConfig and Settings on each access, so they reflect a
    /// change as soon as it is made.
    /// </summary>
    public bool   EstaAmarrada => LicenseConfig.IsLocked(Settings);
    public bool   AmarreDeFabrica => LicenseConfig.IsFactoryLocked;
    public bool   AmarrePorLicencia => Settings.LockByLicense;
    public bool   AmarreInmutable => LicenseConfig.IsImmutable(Settings);

    /// <summary>Amarra la app a un RUT, siempre que no exista un amarre fijo previo.</summary>
    public void AmarrarRut(string rut, string pin)
    {
        if (AmarreInmutable)
            throw new Exception("Esta app ya tiene un amarre fijo (fábrica o licencia) y no se puede cambiar aquí.");
        rut = (rut ?? "").Trim();
        if (string.IsNullOrWhiteSpace(rut))
            throw new Exception("Falta el RUT a amarrar.");
        // The PIN needs at least 4 characters after trimming. HashPin also trims, so surrounding
        // spaces are ignored when the PIN is checked later.
        if (string.IsNullOrWhiteSpace(pin) || pin.Trim().Length < 4)
            throw new Exception("El PIN de administrador debe tener al menos 4 dígitos.");

        Settings.LockedRut = rut;
        Settings.AdminPinHash = LicenseConfig.HashPin(pin);
        // Clearing LockByLicense keeps this lock changeable, so SoltarAmarre can remove it with
        // the same PIN.
        Settings.LockByLicense = false;

        // Emisor.Rut follows the locked RUT so that emissions pass RutMatches. Both files are
        // saved because both objects changed.
        Emisor.Rut = rut; // usar el mismo RUT para el emisor

        SaveSettings();
        SaveEmisor();
    }

    /// <summary>Suelta el amarre validando el PIN (sólo si fue amarrado por el usuario, no en fábrica ni por licencia).</summary>
    public void SoltarAmarre(string pin)
    {
        if (AmarreInmutable)
            throw new Exception("Este amarre es fijo (fábrica o licencia) y no se puede soltar.");
        // With no lock there is nothing to release, and the PIN is not checked.
        if (!Settings.HayLock) return;
        // PinMatches returns false whenever no hash is stored.
        if (!LicenseConfig.PinMatches(Settings, pin))
            throw new Exception("PIN incorrecto.");

        Settings.LockedRut = "";
        Settings.AdminPinHash = "";
        Settings.LockByLicense = false;
        SaveSettings();
    }

    /// <summary>
    /// Importa y verifica un archivo de licencia (.lic, JSON firmado). Si es válido, amarra la app
    /// a un RUT definido por el desarrollador y queda de forma permanente; ya no se puede cambiar
    /// el RUT ni soltar el amarre. Lanza si el archivo es inválido o la app ya tiene un amarre de fábrica.
    /// </summary>
    public string ImportarLicencia(string filePath)
        => ImportarLicenciaDesdeJson(File.ReadAllText(filePath));

    /// <summary>Variante de <see cref="ImportarLicencia"/> que recibe directamente el contenido JSON (útil para compartirlo como URI de Android).</summary>
    public string ImportarLicenciaDesdeJson(string json)
    {
        // EffectiveLock always prefers the factory lock, so a license could not replace it anyway.
        if (LicenseConfig.IsFactoryLocked)
            throw new Exception("Esta app ya trae un amarre de fábrica.");

        // VerifyLicense returns the RUT only when the signature over its normalized form verifies
        // against the embedded public key. Any parse or format error gives null.
        var rut = LicenseConfig.VerifyLicense(json);
        if (string.IsNullOrWhiteSpace(rut))
            throw new Exception("Licencia inválida o alterada. Verifica que el archivo .lic sea el correcto.");

        Settings.LockedRut = rut;
        // With an empty hash PinMatches is always false, and LockByLicense makes IsImmutable true,
        // so both AmarrarRut and SoltarAmarre refuse from now on.
        Settings.AdminPinHash = ""; // sin PIN: inamovible desde la app
        Settings.LockByLicense = true;
        Emisor.Rut = rut;

        SaveSettings();
        SaveEmisor();
        return rut;
    }

    // ---------- Activación por licencia ----------

    /// <summary>True si la app está activada (su RUT proviene de una licencia válida o amarre de fábrica).</summary>
    public bool Activada => LicenseConfig.IsActivated(Settings);

    /// <summary>True si se exige licencia (toda compilación de esta app).</summary>
    public bool RequiereLicencia => LicenseConfig.RequireLicense;

    /// <summary>True si la app puede operar (emitir, pedir CAF, cargar certificado).</summary>
    public bool PuedeOperar => LicenseConfig.CanOperate(Settings);

    /// <summary>Elimina el certificado (.pfx) y su clave: requiere volver a cargarlo.</summary>
    public void QuitarCertificado()
    {
        // A failed delete is ignored; the path and the password are cleared and saved regardless,
        // so the certificate has to be loaded again.
        try { if (File.Exists(Settings.PfxPath)) File.Delete(Settings.PfxPath); } catch { }
        Settings.PfxPath = "";
        Settings.PfxPassword = "";
        SaveSettings();
    }

    // ---------- Cálculo de montos (1ra categoría) ----------
    public (long neto, long iva, long exento, long total) CalcularTotales(List<BoletaLineItem> items, int tipo)
    {
        // In an exempt boleta every line counts as exempt, whatever its own flag says.
        bool esExenta = tipo == Sii.Tipos.BoletaExenta;
        var gravados = items.Where(i => !i.Exento && !esExenta).Sum(i => i.MontoLinea);
        var exentos  = items.Where(i => i.Exento || esExenta).Sum(i => i.MontoLinea);
        // Taxed amounts include the tax. Example: taxed lines of 11900 plus exempt lines of 500
        // give neto 10000 (rounded half away from zero), iva 1900, exento 500 and total 12400.
        long neto  = gravados == 0 ? 0 : (long)Math.Round(gravados / 1.19m, MidpointRounding.AwayFromZero);
        long iva   = gravados - neto;
        long total = gravados + exentos;
        return (neto, iva, exentos, total);
    }

    // ---------- Emisión ----------
    public async Task<EmitResult> EmitirAsync(List<BoletaLineItem> items, int tipo, int? folioOverride = null)
    {
        // Validation returns a failed EmitResult instead of throwing, checking in this order:
        // items, certificate, CAF and its type, issuer, license and locked RUT. If any check
        // fails, nothing is signed, sent or recorded.
        if (items == null || items.Count == 0) return Fail("Agrega al menos un ítem.");
        if (items.Any(i => string.IsNullOrWhiteSpace(i.Nombre))) return Fail("Todos los ítems necesitan nombre.");
        if (items.Any(i => i.PrecioUnitario <= 0 || i.Cantidad <= 0)) return Fail("Cantidad y precio deben ser mayores que 0.");
        if (!Settings.HayCert) return Fail("Falta el certificado (.pfx). Cárgalo en Configuración.");
        if (!Settings.HayCaf) return Fail("Falta el CAF (folios). Cárgalo en Configuración.");
        if (Settings.CafTipo != tipo) return Fail($"El CAF cargado es tipo {Settings.CafTipo}, pero la boleta es tipo {tipo}.");
        if (string.IsNullOrWhiteSpace(Emisor.Rut)) return Fail("Falta configurar los datos del emisor.");
        if (!LicenseConfig.CanOperate(Settings))
            return Fail("Esta app requiere una licencia. Importa el archivo .lic que te entregaron en Configuración → \"Importar licencia\".");
        if (!LicenseConfig.RutMatches(Settings, Emisor.Rut))
            return Fail("Esta aplicación está habilitada solo para el RUT " + LicenseConfig.EffectiveLock(Settings) + ".");

        // An override lets a specific folio be emitted again. Either way, the folio must lie
        // within the loaded CAF range.
        int folio = folioOverride ?? Settings.ProximoFolio;
        if (folio < Settings.FolioDesde || folio > Settings.FolioHasta)
            return Fail($"El folio {folio} está fuera del rango del CAF ({Settings.FolioDesde}-{Settings.FolioHasta}).");

        var (neto, iva, exento, total) = CalcularTotales(items, tipo);

        X509Certificate2 cert;
        // A wrong password or an unreadable file becomes a failed result instead of an exception.
        try { cert = CertLoader.Load(File.ReadAllBytes(Settings.PfxPath), Settings.PfxPassword); }
        catch (Exception ex) { return Fail("No se pudo abrir el certificado (¿clave correcta?): " + ex.Message); }

        // The CAF is parsed from disk on each emission. This call is outside any try, so a parse
        // error reaches the caller as an exception.
        var cafData = CafParser.Parse(Settings.CafPath);
        var dte = BuildDte(items, tipo, folio, neto, iva, exento, total, cert);

        string signedXml;
        try
        {
            var processor = new DteProcessor(cert);
            // The signed XML goes to boleta_{tipo}_{folio}.xml, the same path stored in the
            // history record, so emitting a folio again overwrites the file.
            var xmlOut = Path.Combine(AppStore.DataDir, $"boleta_{tipo}_{folio}.xml");
            signedXml = processor.ProcessSetBoletas(new List<DteDocument> { dte }, cafData, xmlOut);
        }
        catch (Exception ex) { return Fail("Error al firmar/timbrar la boleta: " + ex.Message); }

        SiiResponse resp;
        try
        {
            var client = new SiiClient(cert, Settings.IsProduction);
            resp = await client.EnviarBoletaAsync(signedXml, dte.RutEmisor, dte.RutEnvia);
        }
        catch (Exception ex) { return Fail("No se pudo enviar al SII: " + ex.Message); }

        // Only a non-empty TrackId counts as accepted; any other response, with or without a
        // Glosa, is a rejection.
        bool ok = !string.IsNullOrEmpty(resp.TrackId);
        if (ok)
        {
            // Math.Max stops the counter from moving back when an override emits an earlier folio
            // again. With ProximoFolio 10 and folio 4 it stays 10, while folio 10 moves it to 11.
            // A rejected send leaves it unchanged, so the same folio is offered again.
            Settings.ProximoFolio = Math.Max(Settings.ProximoFolio, folio + 1);
            SaveSettings();
        }

        // The attempt is recorded whether it was accepted or not. Estado carries the Glosa on
        // rejection, or "Rechazada" if there is none, and Items holds the caller's own list.
        var rec = new BoletaRecord {
            Folio = folio, Tipo = tipo, Fecha = DateTime.Now,
            Total = total, Neto = neto, Iva = iva, Exento = exento,
            TrackId = resp.TrackId ?? "", Estado = ok ? "Enviada" : (string.IsNullOrEmpty(resp.Glosa) ? "Rechazada" : resp.Glosa),
            Ambiente = Settings.Ambiente,
            XmlFile = Path.Combine(AppStore.DataDir, $"boleta_{tipo}_{folio}.xml"),
            Items = items
        };
        // Newest first; the history is saved after every attempt that got as far as the send.
        Historial.Insert(0, rec);
        SaveHistorial();

        return new EmitResult { Ok = ok, Mensaje = ok ? $"Boleta #{folio} enviada. TrackID {resp.TrackId}" : "El SII no aceptó la boleta. " + resp.Glosa, Record = rec };
    }

    /// <summary>
    /// Fills the issuer fields from Emisor and uses the fixed receptor RUT constant. RutEnvia is
    /// the configured value, trimmed; without one it is the certificate's SERIALNUMBER, or failing
    /// that the issuer RUT. The emission date is read from the clock here, separately from the
    /// record's Fecha.
    /// </summary>
    private DteDocument BuildDte(List<BoletaLineItem> items, int tipo, int folio, long neto, long iva, long exento, long total, X509Certificate2 cert)
    {
        bool esExenta = tipo == Sii.Tipos.BoletaExenta;
        var dte = new DteDocument
        {
            TipoDte = tipo, Folio = folio,
            FechaEmision = DateTime.Now.ToString("yyyy-MM-dd"),
            RutEmisor = Emisor.Rut,
            RazonSocialEmisor = Emisor.RazonSocial,
            GiroEmisor = Emisor.Giro,
            DireccionEmisor = Emisor.Direccion,
            ComunaEmisor = Emisor.Comuna,
            CiudadEmisor = Emisor.Ciudad,
            ActividadEconomicaEmisor = Emisor.Acteco,
            RutReceptor = RutReceptorConsumidor,
            MontoNeto = neto, MontoExento = exento, MontoIva = iva, MontoTotal = total,
            FechaResolucion = Emisor.FchResol, NumeroResolucion = Emisor.NroResol,
            RutEnvia = !string.IsNullOrWhiteSpace(Emisor.RutEnvia) ? Emisor.RutEnvia.Trim()
                       : ExtractRutFromCert(cert, Emisor.Rut)
        };
        foreach (var it in items)
        {
            // A line gets code type "INT" and its trimmed code only when it has a code; otherwise
            // both fields are empty.
            bool tieneCodigo = !string.IsNullOrWhiteSpace(it.Codigo);
            // En boleta exenta TODOS los ítems son exentos: ignoramos la marca del producto.
            dte.Items.Add(new DteItem {
                NombreItem = it.Nombre.Trim(), Cantidad = (double)it.Cantidad,
                UnidadMedida = it.Unidad?.Trim() ?? "", PrecioUnitario = it.PrecioUnitario,
                MontoItem = it.MontoLinea,
                TipoCodigo = tieneCodigo ? "INT" : "", ValorCodigo = tieneCodigo ? it.Codigo.Trim() : "",
                Exento = it.Exento || esExenta
            });
        }
        return dte;
    }

    /// <summary>
    /// Returns null when the certificate cannot be opened or has no SERIALNUMBER, because the empty
    /// fallback is turned into null.
    /// </summary>
    public string LeerRutDelCertificado()
    {
        try
        {
            using var cert = CertLoader.Load(File.ReadAllBytes(Settings.PfxPath), Settings.PfxPassword);
            var rut = ExtractRutFromCert(cert, "");
            return string.IsNullOrWhiteSpace(rut) ? null : rut;
        }
        catch { return null; }
    }

    /// <summary>
    /// Splits the subject on commas and returns the trimmed value after the first part starting
    /// with SERIALNUMBER=, ignoring case; for example "CN=Name, SERIALNUMBER=1-9" gives "1-9". No
    /// match or any exception returns fallback.
    /// </summary>
    private static string ExtractRutFromCert(X509Certificate2 cert, string fallback)
    {
        try
        {
            foreach (var part in cert.Subject.Split(','))
            {
                var p = part.Trim();
                if (p.StartsWith("SERIALNUMBER=", StringComparison.OrdinalIgnoreCase))
                    return p.Substring("SERIALNUMBER=".Length).Trim();
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Builds a failed result whose Record stays unset.
    /// </summary>
    private static EmitResult Fail(string msg) => new() { Ok = false, Mensaje = msg };
}
