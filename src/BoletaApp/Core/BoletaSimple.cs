/*
 * Defines the models for a boleta's line items, a stored emitted record and an emit outcome, plus
 * a static JSON file store. AppStore reads and writes named files in the app data directory. Load
 * falls back to the caller's default when the file is absent, unreadable or deserializes to null.
 * Save overwrites the whole file with indented JSON.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace BoletaApp.Core;

// ======================= MODELOS =======================

public class BoletaLineItem
{
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public decimal Cantidad { get; set; } = 1;
    public string Unidad { get; set; } = "";
    public decimal PrecioUnitario { get; set; }
    public bool Exento { get; set; }
    /// <summary>
    /// Rounds quantity times unit price to a whole amount, with halves going away from zero. For
    /// example, 3 × 1250.5 = 3751.5 becomes 3752 before the cast to long.
    /// </summary>
    public long MontoLinea => (long)Math.Round(Cantidad * PrecioUnitario, MidpointRounding.AwayFromZero);
}

public class BoletaRecord
{
    public int Folio { get; set; }
    public int Tipo { get; set; }
    public DateTime Fecha { get; set; }
    public long Total { get; set; }
    public long Neto { get; set; }
    public long Iva { get; set; }
    public long Exento { get; set; }
    public string TrackId { get; set; } = "";
    public string Estado { get; set; } = "";
    public string Ambiente { get; set; } = "";
    public string XmlFile { get; set; } = "";
    public List<BoletaLineItem> Items { get; set; } = new();

    /// <summary>
    /// Shows the TrackID when one exists and otherwise the Estado text. N0 groups Total with the
    /// current culture's separator, so 12500 may print as 12,500 or 12.500.
    /// </summary>
    public string Resumen => $"#{Folio}  ${Total:N0}  {Fecha:dd-MM HH:mm}  {(string.IsNullOrEmpty(TrackId) ? Estado : "TrackID " + TrackId)}";
}

public class EmitResult
{
    public bool Ok { get; set; }
    public BoletaRecord? Record { get; set; }
    public string Mensaje { get; set; } = "";
}

// ======================= STORAGE =======================

public static class AppStore
{
    public static string DataDir => FileSystem.AppDataDirectory;

    private static readonly System.Text.Json.JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static T Load<T>(string file, T def) where T : class
    {
        try
        {
            var p = Path.Combine(DataDir, file);
            if (!File.Exists(p)) return def;
            // Any exception, such as malformed JSON or a read error, lands in the catch and
            // returns def. Callers therefore cannot tell a corrupt file from a missing one.
            return System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(p)) ?? def;
        }
        catch { return def; }
    }

    public static void Save<T>(string file, T obj)
    {
        Directory.CreateDirectory(DataDir);
        // Save has no catch, so I/O and serialization exceptions propagate to the caller.
        File.WriteAllText(Path.Combine(DataDir, file), System.Text.Json.JsonSerializer.Serialize(obj, Opts));
    }
}
