// Stand-in for the SII's folio request portal: the sign-in (a plain stand-in for the certificate
// sign-in: it opens a session, TOKEN cookie) and the pages that request, confirm and generate a
// folio range and hand out its CAF.
using System.Net;
using System.Text;

namespace SiiServer;

public static class Folios
{
    /// <summary>
    /// Every RUT is offered this same fixed list of document types, whereas the SII authorizes
    /// document types per taxpayer.
    /// </summary>
    private static readonly int[] Tipos = { 33, 34, 39, 41, 43, 46, 52, 56, 61 };

    public static void Map(WebApplication app, SiiState sii)
    {
        app.MapPost("/cgi_AUT2000/CAutInicio.cgi", (HttpContext ctx) =>
        {
            ctx.Response.Cookies.Append("TOKEN", sii.NuevoToken(), new CookieOptions { Path = "/" });
            return Pagina("Sesión iniciada", "");
        });

        const string dte = "/cvc_cgi/dte/";
        app.MapGet(dte + "of_solicita_folios", (HttpRequest req) => ConSesion(sii, req, () =>
            Pagina("Solicitud de folios", Input("RUT_EMP", "") + Input("DV_EMP", ""))));

        app.MapPost(dte + "of_solicita_folios_dcto", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            return ConSesion(sii, req, () =>
            {
                var empresa = Input("RUT_EMP", f["RUT_EMP"]) + Input("DV_EMP", f["DV_EMP"]);
                if (!f.ContainsKey("COD_DOCTO"))
                    return Pagina("Seleccione el tipo de documento", empresa + Input("FOLIO_INICIAL", "0"));
                if (!int.TryParse(f["COD_DOCTO"], out var tipo) || !Tipos.Contains(tipo))
                    return Pagina("Documento no autorizado para este contribuyente", empresa);
                return Pagina("Ingreso de cantidad", empresa + Input("COD_DOCTO", tipo) + Input("AFECTO_IVA", "S") +
                    Input("MAX_AUTOR", SiiState.MaxAutor) + Input("FOLIOS_DISP", sii.Disponibles(Rut(f), tipo)) +
                    Input("CANT_DOCTOS", ""));
            });
        });

        app.MapPost(dte + "of_confirma_folio", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            return ConSesion(sii, req, () =>
            {
                if (!int.TryParse(f["CANT_DOCTOS"], out var cant) || cant <= 0 || cant > SiiState.MaxAutor)
                    return Pagina($"Cantidad inválida: el máximo autorizado es {SiiState.MaxAutor}", "");
                var desde = sii.SiguienteFolio(Rut(f), int.Parse(f["COD_DOCTO"]!));
                return Pagina("Confirme la solicitud", Rango(f, desde, desde + cant - 1));
            });
        });

        app.MapPost(dte + "of_genera_folio", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            return ConSesion(sii, req, () =>
            {
                var (tipo, desde, hasta) = (int.Parse(f["COD_DOCTO"]!), int.Parse(f["FOLIO_INI"]!), int.Parse(f["FOLIO_FIN"]!));
                return sii.Otorgar(Rut(f), tipo, desde, hasta)
                    ? Pagina("Folios otorgados. Descargue el archivo AQUI", Rango(f, desde, hasta))
                    : Pagina("El rango ya no está disponible; vuelva a solicitar", "");
            });
        });

        app.MapPost(dte + "of_genera_archivo", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            return ConSesion(sii, req, () =>
            {
                var caf = sii.Caf(Rut(f), int.Parse(f["COD_DOCTO"]!), int.Parse(f["FOLIO_INI"]!), int.Parse(f["FOLIO_FIN"]!));
                return caf == null ? Pagina("No existe ese rango de folios", "")
                                   : Results.Bytes(Encoding.Latin1.GetBytes(caf), "text/xml; charset=ISO-8859-1");
            });
        });
    }

    private static IResult ConSesion(SiiState sii, HttpRequest req, Func<IResult> pagina)
        => sii.TokenValido(req.Cookies["TOKEN"]) ? pagina()
           : Pagina("Sin CONEXIÓN: debe autenticarse con su certificado digital", "", 401);

    private static string Rut(IFormCollection f) => $"{f["RUT_EMP"]}-{f["DV_EMP"]}";

    private static string Rango(IFormCollection f, int desde, int hasta)
        => Input("RUT_EMP", f["RUT_EMP"]) + Input("DV_EMP", f["DV_EMP"]) + Input("COD_DOCTO", f["COD_DOCTO"]) +
           Input("CANT_DOCTOS", hasta - desde + 1) + Input("FOLIO_INI", desde) + Input("FOLIO_FIN", hasta);

    private static string Input(string name, object? value)
        => $"<input type=\"hidden\" name=\"{name}\" value=\"{WebUtility.HtmlEncode(value?.ToString())}\">";

    private static IResult Pagina(string titulo, string inputs, int status = 200)
        => Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(titulo)}</h1><form method=\"post\">{inputs}</form></body></html>",
                           "text/html; charset=ISO-8859-1", Encoding.Latin1, status);
}
