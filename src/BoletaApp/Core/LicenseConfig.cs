using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BoletaApp.Core;

/// <summary>
/// Licenciamiento y amarre de la aplicación a un emisor (RUT).
/// Una app vendida se activa con un archivo <c>.lic</c> firmado, que define un RUT permanente.
/// </summary>
public static class LicenseConfig
{
    // ---- Amarre de fábrica -----------------------------------------------

    /// <summary>
    /// RUT al que está amarrada la app ANTES de compilar, poniendo un valor no vacío
    /// se elimina el PIN (el usuario no puede cambiar ni soltar el RUT). Debe llevar DV válido (módulo 11).
    /// Ejemplo: RutLock = "11.111.111-1"
    /// Si se deja vacío, el cliente puede amarrar su propio RUT con PIN.
    /// </summary>
    public const string RutLock = "";   // amarre fijo


    // ---- Activación por licencia -----------------------------------------

    /// <summary>
    /// Clave pública RSA (SubjectPublicKeyInfo en Base64) usada para verificar el <c>.lic</c>.
    /// La clave privada (<c>license_private.pem</c>) se guarda offline y NUNCA va aquí.
    /// Este valor coincide con <c>license_public.pem</c> generado para BoletasSII.
    /// </summary>
    private const string LicensePublicKeyB64 =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxICit/3Uq/X/0f/xXRpoBX9fbd9WXYFbcNa22T4ZKSKY7UtoI+aKHVjv4tNGavXlGoa7D7bD36qhXQHsavSIe2kDSt2bbNl2qSyipRuwmv5DqOi6bkAEQjnkUJuIhEmDtxJrd179pr4h95Tc6AKmWVwrUUQnCnXhyqVdbSSUhA5Plat+Q8IpEMbU5GrRY/cIV2P55QPOAwl0mzDXMLUb8Tl5RsNq5FapTXa12NYf0mgD34NI+FWekyoQdokZKeSPMaoaIq7E6MfV4X5cH0n5lZlyY9XD2iFUpAPsbzpQLUA0DTHi6KrvVF2VDrzoPcAfKdnNsjjAYoFozy6vcDksNwIDAQAB";

    /// <summary>¿Se requiere licencia para usar la app? Siempre true: sin <c>.lic</c> no hay operación.</summary>
    public const bool RequireLicense = true;

    /// <summary>¿Esta instalación está activada (tiene un RUT permitido, de fábrica o por licencia)?</summary>
    public static bool IsActivated(AppSettings s)
        => IsFactoryLocked || (s?.LockByLicense ?? false);

    /// <summary>¿La app puede operar (emitir, pedir CAF, cargar certificado)? Requiere licencia válida.</summary>
    public static bool CanOperate(AppSettings s) => IsActivated(s);

    /// <summary>Carga útil firmada de la licencia: el RUT normalizado bajo un prefijo fijo anti-repetición entre productos.</summary>
    public static string LicensePayload(string normalizedRut) => "BOLETASSII-LICENSE|" + normalizedRut;

    /// <summary>
    /// Any non-blank RutLock at build time turns on the factory lock.
    /// </summary>
    public static bool IsFactoryLocked => !string.IsNullOrWhiteSpace(RutLock);

    /// <summary>Normaliza un RUT: quita puntos y espacios, pasa a mayúsculas (la "K" es el único carácter con mayúscula: "1-K" == "1-k").</summary>
    public static string NormalizeRut(string rut)
    {
        if (string.IsNullOrWhiteSpace(rut)) return "";
        return rut.Replace(".", "").Replace(" ", "").Trim().ToUpperInvariant();
    }

    /// <summary>RUT efectivo al que está amarrada la app (de fábrica o del usuario), o vacío si está libre.</summary>
    public static string EffectiveLock(AppSettings s)
    {
        // A factory lock wins over the user's lock.
        if (IsFactoryLocked) return RutLock;
        return s?.LockedRut ?? "";
    }

    public static bool IsLocked(AppSettings s) => !string.IsNullOrWhiteSpace(EffectiveLock(s));

    /// <summary>
    /// Amarre que el usuario NO puede cambiar ni soltar desde la app: el de fábrica
    /// (RutLock en el código fuente) o el de una licencia válida y permanente.
    /// Si es false (sin licencia ni RutLock), el amarre, si existe, es ajustable por el usuario con PIN.
    /// </summary>
    public static bool IsImmutable(AppSettings s)
        => IsFactoryLocked || (s?.LockByLicense ?? false);

    /// <summary>
    /// Verifica un archivo de licencia (.lic, JSON firmado con RSA-SHA256). Devuelve el RUT
    /// autorizado si la firma es válida; null si la licencia es inválida o está alterada.
    /// </summary>
    public static string VerifyLicense(string licenseJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(licenseJson);
            var root = doc.RootElement;
            var rut = root.GetProperty("rut").GetString() ?? "";
            var sig = root.GetProperty("sig").GetString() ?? "";
            // Both fields are required; a missing property throws and ends as null.
            if (string.IsNullOrWhiteSpace(rut) || string.IsNullOrWhiteSpace(sig)) return null;

            // The signature covers the normalized RUT under the fixed prefix, so "11.111.111-1"
            // and "11111111-1" verify alike.
            var normalized = NormalizeRut(rut);
            var data = Encoding.UTF8.GetBytes(LicensePayload(normalized));
            var sigBytes = Convert.FromBase64String(sig);

            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LicensePublicKeyB64), out _);
            bool ok = rsa.VerifyData(data, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // On success this returns the RUT as written in the file, only trimmed.
            return ok ? rut.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>¿El RUT indicado coincide con el amarre efectivo? Si no hay amarre, siempre es true.</summary>
    public static bool RutMatches(AppSettings s, string rut)
    {
        var locked = EffectiveLock(s);
        if (string.IsNullOrWhiteSpace(locked)) return true;
        // Compared normalized, so dots, spaces and a lowercase k don't cause a mismatch.
        return NormalizeRut(rut) == NormalizeRut(locked);
    }

    // ---- PIN de administrador (sha256) ------------------------------------

    public static string HashPin(string pin)
    {
        using var sha = SHA256.Create();
        // Trimmed before hashing, so leading or trailing spaces in the PIN are ignored.
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(pin.Trim()));
        return Convert.ToHexString(bytes); // uppercase hex
    }

    public static bool PinMatches(AppSettings s, string pin)
    {
        // An empty stored hash never matches, not even an empty PIN.
        if (string.IsNullOrWhiteSpace(s.AdminPinHash)) return false;
        return HashPin(pin) == s.AdminPinHash;
    }
}
