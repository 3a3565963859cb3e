// Stand-in for the SII's records: issued seeds and tokens, received uploads with their outcome,
// folio ranges granted per RUT and type with their CAFs, and the SII's own key that signs them.
using System.Security.Cryptography;
using System.Text;

namespace SiiServer;

public record DteRecibido(int Tipo, int Folio, bool Aceptado, string Motivo);

public record Envio(long TrackId, string RutEmisor, string RutEnvia, DateTime Fecha, string Estado, List<DteRecibido> Dtes);

public class SiiState
{
    public const int MaxAutor = 500;
    private const int Idk = 100;

    /// <summary>The key with which this stand-in signs the CAFs it grants (FRMA).</summary>
    public RSA Llave { get; } = RSA.Create(1024);

    private readonly object _lock = new();
    private readonly HashSet<string> _semillas = new();
    private readonly HashSet<string> _tokens = new();
    private readonly Dictionary<long, Envio> _envios = new();
    private readonly Dictionary<(string Rut, int Tipo), int> _ultimoFolio = new();
    private readonly Dictionary<(string Rut, int Tipo), int> _usados = new();
    private readonly Dictionary<(string Rut, int Tipo, int Desde, int Hasta), string> _cafs = new();
    private long _ultimoTrackId = 1000;

    public string NuevaSemilla()
    {
        var semilla = RandomNumberGenerator.GetInt32(100_000_000, 999_999_999).ToString("D12");
        lock (_lock) _semillas.Add(semilla);
        return semilla;
    }

    /// <summary>A seed is good for one token only.</summary>
    public bool UsarSemilla(string semilla)
    {
        lock (_lock) return _semillas.Remove(semilla);
    }

    public string NuevoToken()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        lock (_lock) _tokens.Add(token);
        return token;
    }

    public bool TokenValido(string? token)
    {
        lock (_lock) return token != null && _tokens.Contains(token);
    }

    public Envio Recibir(string xml)
    {
        var (rutEmisor, rutEnvia, firmaSetOk, dtes) = Revision.Revisar(xml, Llave);
        if (!firmaSetOk)
            dtes = dtes.Select(d => d with { Aceptado = false, Motivo = "Firma del envío (SetDoc) inválida" }).ToList();
        lock (_lock)
        {
            var envio = new Envio(++_ultimoTrackId, rutEmisor, rutEnvia, DateTime.Now, firmaSetOk ? "EPR" : "RFR", dtes);
            _envios[envio.TrackId] = envio;
            foreach (var d in dtes.Where(d => d.Aceptado))
                _usados[(rutEmisor, d.Tipo)] = _usados.GetValueOrDefault((rutEmisor, d.Tipo)) + 1;
            return envio;
        }
    }

    /// <summary>The upload named "{rut}-{dv}-{trackid}", if that RUT made it.</summary>
    public Envio? Buscar(string id)
    {
        var i = id.LastIndexOf('-');
        lock (_lock)
            return i > 0 && long.TryParse(id[(i + 1)..], out var track) && _envios.TryGetValue(track, out var e)
                   && e.RutEmisor == id[..i] ? e : null;
    }

    /// <summary>Folios granted to the RUT for the type and not yet received in an accepted upload.</summary>
    public int Disponibles(string rut, int tipo)
    {
        lock (_lock)
            return _cafs.Keys.Where(k => k.Rut == rut && k.Tipo == tipo).Sum(k => k.Hasta - k.Desde + 1)
                   - _usados.GetValueOrDefault((rut, tipo));
    }

    public int SiguienteFolio(string rut, int tipo)
    {
        lock (_lock) return _ultimoFolio.GetValueOrDefault((rut, tipo)) + 1;
    }

    /// <summary>Grants the range if it is still the next free one, with a CAF made for it.</summary>
    public bool Otorgar(string rut, int tipo, int desde, int hasta)
    {
        if (hasta < desde || hasta - desde + 1 > MaxAutor) return false;
        lock (_lock)
        {
            if (desde != SiguienteFolio(rut, tipo)) return false;
            _ultimoFolio[(rut, tipo)] = hasta;
            _cafs[(rut, tipo, desde, hasta)] = NuevoCaf(rut, tipo, desde, hasta);
            return true;
        }
    }

    public string? Caf(string rut, int tipo, int desde, int hasta)
    {
        lock (_lock) return _cafs.GetValueOrDefault((rut, tipo, desde, hasta));
    }

    /// <summary>A CAF with a fresh key pair for the range; its DA is signed with this stand-in's key.</summary>
    private string NuevoCaf(string rut, int tipo, int desde, int hasta)
    {
        using var key = RSA.Create(1024);
        var p = key.ExportParameters(false);
        var da = $"<DA><RE>{rut}</RE><RS>CONTRIBUYENTE {rut}</RS><TD>{tipo}</TD><RNG><D>{desde}</D><H>{hasta}</H></RNG>" +
                 $"<FA>{DateTime.Now:yyyy-MM-dd}</FA><RSAPK><M>{Convert.ToBase64String(p.Modulus!)}</M>" +
                 $"<E>{Convert.ToBase64String(p.Exponent!)}</E></RSAPK><IDK>{Idk}</IDK></DA>";
        var frma = Llave.SignData(Encoding.Latin1.GetBytes(da), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        return $"<?xml version=\"1.0\"?>\n<AUTORIZACION>\n<CAF version=\"1.0\">\n{da}\n" +
               $"<FRMA algoritmo=\"SHA1withRSA\">{Convert.ToBase64String(frma)}</FRMA>\n</CAF>\n" +
               $"<RSASK>{key.ExportRSAPrivateKeyPem()}</RSASK>\n<RSAPUBK>{key.ExportSubjectPublicKeyInfoPem()}</RSAPUBK>\n</AUTORIZACION>\n";
    }
}
