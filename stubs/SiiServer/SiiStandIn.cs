// Stand-in for the SII's reception services that SiiClient calls: seeds and tokens (boleta REST and
// DTE SOAP), boleta and DTE uploads with their checks, and the boleta upload status. The folio
// portal is in Folios.cs, the state in SiiState.cs.
using System.Net;
using System.Text;
using System.Xml;

namespace SiiServer;

/// <summary>
/// Maps the boleta REST routes, the DTE SOAP seed and token routes and the DTE upload form onto one
/// SiiState, so a seed from either seed route can be signed and traded for a token at either token
/// route, and that token, read from the TOKEN cookie, admits uploads and status queries. Unlike the
/// SII, whose tokens expire, a token here stays valid for as long as the process runs, and every
/// status report gives zero reparos.
/// </summary>
public static class SiiStandIn
{
    private const string Boleta = "/recursos/v1/boleta.electronica";

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var sii = new SiiState();

        app.MapGet(Boleta + ".semilla", () => Xml(Semilla(sii)));
        app.MapPost(Boleta + ".token", async (HttpRequest req) => Xml(Token(sii, await Body(req))));
        app.MapPost(Boleta + ".envio", async (HttpRequest req) =>
        {
            if (!sii.TokenValido(req.Cookies["TOKEN"]))
                return Results.Json(new { codigo = 401, mensaje = "Token inválido o vencido" }, statusCode: 401);
            var envio = sii.Recibir(await Archivo(req));
            return Results.Json(new
            {
                rut_emisor = envio.RutEmisor, rut_envia = envio.RutEnvia, trackid = envio.TrackId,
                fecha_recepcion = envio.Fecha.ToString("yyyy-MM-dd HH:mm:ss"), estado = "REC",
            });
        });
        app.MapGet(Boleta + ".envio/{id}/estado", (string id, HttpRequest req) =>
        {
            if (!sii.TokenValido(req.Cookies["TOKEN"]))
                return Results.Json(new { codigo = 401, mensaje = "Token inválido o vencido" }, statusCode: 401);
            var envio = sii.Buscar(id);
            if (envio == null)
                return Results.Json(new { codigo = 404, mensaje = "No existe el envío " + id }, statusCode: 404);
            return Results.Json(new
            {
                rut_emisor = envio.RutEmisor, rut_envia = envio.RutEnvia, trackid = envio.TrackId,
                fecha_recepcion = envio.Fecha.ToString("yyyy-MM-dd HH:mm:ss"), estado = envio.Estado,
                estadistica = envio.Dtes.GroupBy(d => d.Tipo).Select(g => new
                {
                    tipo = g.Key, informados = g.Count(), aceptados = g.Count(d => d.Aceptado),
                    rechazados = g.Count(d => !d.Aceptado), reparos = 0,
                }),
                detalle_rep_rech = envio.Dtes.Where(d => !d.Aceptado)
                    .Select(d => new { tipo = d.Tipo, folio = d.Folio, estado = "RCH", descripcion = d.Motivo }),
            });
        });

        app.MapPost("/DTEWS/CrSeed.jws", () => Soap("getSeed", Semilla(sii)));
        app.MapPost("/DTEWS/GetTokenFromSeed.jws", async (HttpRequest req) =>
        {
            var soap = new XmlDocument();
            soap.LoadXml(await Body(req));
            return Soap("getToken", Token(sii, soap.GetElementsByTagName("pszXml")[0]?.InnerText ?? ""));
        });
        app.MapPost("/cgi_dte/UPL/DTEUpload", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var cabecera = $"<RUTSENDER>{form["rutSender"]}-{form["dvSender"]}</RUTSENDER><RUTCOMPANY>{form["rutCompany"]}-{form["dvCompany"]}</RUTCOMPANY>";
            if (!sii.TokenValido(req.Cookies["TOKEN"]))
                return Xml($"<?xml version=\"1.0\"?><RECEPCIONDTE>{cabecera}<STATUS>5</STATUS></RECEPCIONDTE>");
            var envio = sii.Recibir(await Archivo(req));
            return Xml($"<?xml version=\"1.0\"?><RECEPCIONDTE>{cabecera}<FILE>{form.Files["archivo"]?.FileName}</FILE>" +
                       $"<TIMESTAMP>{envio.Fecha:yyyy-MM-dd HH:mm:ss}</TIMESTAMP><STATUS>0</STATUS><TRACKID>{envio.TrackId}</TRACKID></RECEPCIONDTE>");
        });

        Folios.Map(app, sii);
        return app;
    }

    private static string Semilla(SiiState sii) => Respuesta($"<SEMILLA>{sii.NuevaSemilla()}</SEMILLA>", "00", "");

    /// <summary>Checks the signed seed and, if it was issued and not used yet, hands out a token.</summary>
    private static string Token(SiiState sii, string semillaFirmada)
    {
        var semilla = Revision.SemillaFirmada(semillaFirmada);
        if (semilla == null) return Respuesta("", "10", "Firma de la semilla inválida");
        if (!sii.UsarSemilla(semilla)) return Respuesta("", "11", "Semilla no emitida o ya usada");
        return Respuesta($"<TOKEN>{sii.NuevoToken()}</TOKEN>", "00", "");
    }

    private static string Respuesta(string body, string estado, string glosa)
        => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SII:RESPUESTA xmlns:SII=\"http://www.sii.cl/XMLSchema\">" +
           $"<SII:RESP_BODY>{body}</SII:RESP_BODY><SII:RESP_HDR><ESTADO>{estado}</ESTADO>" +
           (glosa.Length > 0 ? $"<GLOSA>{glosa}</GLOSA>" : "") + "</SII:RESP_HDR></SII:RESPUESTA>";

    /// <summary>SOAP answer with the XML answer escaped inside the operation's return element.</summary>
    private static IResult Soap(string operacion, string respuesta)
        => Xml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
               $"<soapenv:Body><ns1:{operacion}Response xmlns:ns1=\"http://DefaultNamespace\"><{operacion}Return>" +
               $"{WebUtility.HtmlEncode(respuesta)}</{operacion}Return></ns1:{operacion}Response></soapenv:Body></soapenv:Envelope>");

    private static IResult Xml(string xml) => Results.Text(xml, "text/xml", Encoding.UTF8);

    private static async Task<string> Body(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    /// <summary>The uploaded envelope (form field "archivo"), as the ISO-8859-1 text it was sent in.</summary>
    private static async Task<string> Archivo(HttpRequest req)
    {
        var file = (await req.ReadFormAsync()).Files["archivo"] ?? throw new BadHttpRequestException("Falta el archivo.");
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return Encoding.Latin1.GetString(ms.ToArray());
    }
}
