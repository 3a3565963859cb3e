/*
 * Talks to the SII web services using a client certificate. It gets session tokens by fetching a
 * seed and sending it back signed with the certificate's RSA key. It uploads boleta or DTE XML as
 * hand-built multipart forms, queries boleta upload status, and walks the web forms that issue a
 * CAF folio range. Both token paths share SignSeedXml and ExtractXmlValue, and both uploads pass
 * their reply to ParseSiiResponse. Each public call builds its own handlers and clients carrying
 * the certificate, so only the certificate and the production flag live on the instance. The folio
 * flow keeps one handler for all its steps so that its cookies carry over.
 */
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace DteSiiChile.Services;

/// <summary>
/// Exposes four public operations. EnviarBoletaAsync and EnviarDteAsync each fetch a fresh token
/// and then upload. ConsultarEstadoBoletaAsync fetches a token and returns the raw status JSON.
/// SolicitarFoliosAsync saves a CAF file and returns its folio range.
/// </summary>
public class SiiClient
{
    // Boletas:
    //   Certificacion seed/token usa apicert.sii.cl, envio usa pangal.sii.cl
    //   Produccion seed/token usa api.sii.cl, envio usa rahue.sii.cl
    // DTE afectas y facturas usan palena/maullin por SOAP y upload.
    private const string CertBoletaSeedTokenHost = "https://apicert.sii.cl";
    private const string CertBoletaEnvioHost = "https://pangal.sii.cl";
    private const string CertDteHost = "https://maullin.sii.cl";
    private const string ProdBoletaSeedTokenHost = "https://api.sii.cl";
    private const string ProdBoletaEnvioHost = "https://rahue.sii.cl";
    private const string ProdDteHost = "https://palena.sii.cl";

    /// <summary>
    /// Used both as the TLS client certificate on every handler and as the signing key for seeds,
    /// so it must carry an RSA private key.
    /// </summary>
    private readonly X509Certificate2 _certificate;
    /// <summary>
    /// Chooses between the production and certification constants for every host lookup; the folio
    /// authentication host is fixed and is only affected by SII_URL.
    /// </summary>
    private readonly bool _isProduction;

    // SII_URL (e.g. http://127.0.0.1:5080) sends every call to that scheme and host instead.
    private static string SiiHost(string host)
        => Environment.GetEnvironmentVariable("SII_URL") is { Length: > 0 } url ? url.TrimEnd('/') : host;

    /// <summary>
    /// Performs no validation; a certificate without an RSA private key only fails later, when a
    /// seed is signed.
    /// </summary>
    public SiiClient(X509Certificate2 certificate, bool isProduction = false)
    {
        _certificate = certificate;
        _isProduction = isProduction;
    }

    public async Task<SiiResponse> EnviarBoletaAsync(string xmlContent, string rutEmisor, string rutEnvia)
    {
        // A new token is requested on every send; nothing is cached between calls.
        Console.WriteLine("  Autenticando con SII (boleta REST API)...");
        var token = await ObtenerTokenBoletaAsync();
        // Only a prefix is logged; Math.Min keeps Substring from throwing when the token is
        // shorter than 20 characters.
        Console.WriteLine("  Token obtenido: " + token.Substring(0, Math.Min(20, token.Length)) + "...");

        Console.WriteLine("  Enviando boleta al SII...");
        return await UploadBoletaAsync(xmlContent, rutEmisor, rutEnvia, token);
    }

    /// <summary>
    /// Consulta el estado de un envío de boletas (TrackId) en el servicio REST del SII.
    /// Devuelve el JSON tal cual lo entrega el SII (el estado/detalle por documento).
    /// </summary>
    public async Task<string> ConsultarEstadoBoletaAsync(string rutEmisor, string trackId)
    {
        Console.WriteLine("  Autenticando con SII (boleta REST API)...");
        var token = await ObtenerTokenBoletaAsync();

        // The path embeds number, check digit and track id joined by hyphens, e.g. "1234-5" with
        // track id "99" gives ".../1234-5-99/estado".
        var (rutNum, dv) = SplitRut(rutEmisor);
        var baseUrl = SiiHost(_isProduction ? ProdBoletaEnvioHost : CertBoletaEnvioHost);
        var url = $"{baseUrl}/recursos/v1/boleta.electronica.envio/{rutNum}-{dv}-{trackId}/estado";

        using var handler = CreateHandler();
        using var client = new HttpClient(handler);
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/4.0 ( compatible; PROG 1.0; Windows NT)");
        // The token is sent as a raw Cookie header here, not through a CookieContainer as in
        // UploadBoletaAsync.
        client.DefaultRequestHeaders.Add("Cookie", "TOKEN=" + token);
        client.DefaultRequestHeaders.Add("Accept", "application/json");

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A zero-length body with no content type is attached, so the GET goes out with
        // Content-Length: 0.
        var emptyContent = new ByteArrayContent(Array.Empty<byte>());
        emptyContent.Headers.ContentType = null;
        emptyContent.Headers.ContentLength = 0;
        request.Content = emptyContent;

        Console.WriteLine("  URL: " + url);
        var response = await client.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        Console.WriteLine($"  HTTP Status: {(int)response.StatusCode}");
        // The body is returned whatever the HTTP status; callers must inspect the JSON themselves.
        return body;
    }

    public async Task<SiiResponse> EnviarDteAsync(string xmlContent, string rutEmisor, string rutEnvia)
    {
        Console.WriteLine("  Autenticando con SII (DTE SOAP)...");
        // Uses the SOAP seed/token services on the DTE host rather than the boleta REST endpoints.
        var token = await ObtenerTokenDteAsync();
        Console.WriteLine("  Token obtenido: " + token.Substring(0, Math.Min(20, token.Length)) + "...");

        Console.WriteLine("  Enviando DTE al SII...");
        return await UploadDteAsync(xmlContent, rutEmisor, rutEnvia, token);
    }

    // ─────────────────────────────────────────────
    //  BOLETAS REST API
    // ─────────────────────────────────────────────

    private async Task<string> ObtenerTokenBoletaAsync()
    {
        // Seed and token both come from the seed/token host, which in both environments differs
        // from the host used for uploads and status.
        var host = SiiHost(_isProduction ? ProdBoletaSeedTokenHost : CertBoletaSeedTokenHost);
        var seedUrl = $"{host}/recursos/v1/boleta.electronica.semilla";
        var seedResponse = await HttpGetWithCert(seedUrl);
        // The reply is searched for a SEMILLA element; an empty result means no seed was found,
        // and the raw reply is put into the exception.
        var semilla = ExtractXmlValue(seedResponse, "SEMILLA");
        if (string.IsNullOrEmpty(semilla))
            throw new Exception("No se pudo obtener la semilla del SII. Respuesta: " + seedResponse);

        Console.WriteLine("  Semilla obtenida: " + semilla);
        // The signed document goes back as the body of the token POST; the token must be requested
        // from the same host that issued the seed.
        var signedSeed = SignSeedXml(semilla);

        var tokenUrl = $"{host}/recursos/v1/boleta.electronica.token";
        var tokenResponse = await HttpPostXmlWithCert(tokenUrl, signedSeed);
        var token = ExtractXmlValue(tokenResponse, "TOKEN");
        if (string.IsNullOrEmpty(token))
            throw new Exception("No se pudo obtener el token del SII. Respuesta: " + tokenResponse);

        return token;
    }

    private async Task<SiiResponse> UploadBoletaAsync(string xmlContent, string rutEmisor, string rutEnvia, string token)
    {
        // Uploads go to the envio host, not the seed/token host used to authenticate.
        var baseUrl = SiiHost(_isProduction ? ProdBoletaEnvioHost : CertBoletaEnvioHost);
        var uploadUrl = $"{baseUrl}/recursos/v1/boleta.electronica.envio";

        var (rutSender, dvSender) = SplitRut(rutEnvia);
        var (rutCompany, dvCompany) = SplitRut(rutEmisor);
        Console.WriteLine("  URL: " + uploadUrl);
        Console.WriteLine("  rutSender (persona): " + rutSender + "-" + dvSender);
        Console.WriteLine("  rutCompany (empresa): " + rutCompany + "-" + dvCompany);

        // The boundary is "----" plus the current tick count in hex, which gives a different value
        // on each call.
        var boundary = "----" + DateTime.Now.Ticks.ToString("x");
        // The XML is sent as ISO-8859-1 bytes; characters outside Latin-1 cannot be represented in
        // that encoding.
        var xmlBytes = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(xmlContent);
        using var bodyStream = new MemoryStream();
        // leaveOpen keeps bodyStream usable after the writer is disposed, because it is rewound
        // and sent afterwards.
        using (var writer = new StreamWriter(bodyStream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            // The four text fields come before the file part; the RUTs are split into number and
            // check digit, sender first, then company.
            WriteFormField(writer, boundary, "rutSender", rutSender);
            WriteFormField(writer, boundary, "dvSender", dvSender);
            WriteFormField(writer, boundary, "rutCompany", rutCompany);
            WriteFormField(writer, boundary, "dvCompany", dvCompany);

            writer.Write($"--{boundary}\r\n");
            writer.Write("Content-Disposition: form-data; name=\"archivo\"; filename=\"envioBoleta.xml\"\r\n");
            writer.Write("Content-Type: text/xml\r\n\r\n");
            // Flushing before the raw write puts the part headers into the stream ahead of the XML
            // bytes; without it the buffered headers would land after the file content.
            writer.Flush();
            // The XML bytes bypass the ASCII writer so that Latin-1 characters above 127 are not
            // lost.
            bodyStream.Write(xmlBytes, 0, xmlBytes.Length);
            writer.Write($"\r\n--{boundary}--\r\n");
            // This second flush writes the closing boundary before the writer is disposed.
            writer.Flush();
        }

        // Rewinds the stream so StreamContent sends the body from its first byte.
        bodyStream.Position = 0;

        using var handler = CreateHandler();
        handler.CookieContainer = new CookieContainer();
        // The cookie is scoped to baseUrl, so it is sent only to the upload host (or to the
        // SII_URL override).
        handler.CookieContainer.Add(new Uri(baseUrl), new Cookie("TOKEN", token));
        handler.UseCookies = true;

        using var client = new HttpClient(handler);
        client.DefaultRequestHeaders.Add("accept", "application/json");
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/4.0 ( compatible; PROG 1.0; Windows NT)");
        // The request carries an Expect: 100-continue header, so the server can answer before
        // receiving the body.
        client.DefaultRequestHeaders.ExpectContinue = true;

        var requestContent = new StreamContent(bodyStream);
        // The boundary parameter is added by hand because the body was built manually rather than
        // with MultipartFormDataContent.
        requestContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("multipart/form-data");
        requestContent.Headers.ContentType.Parameters.Add(
            new System.Net.Http.Headers.NameValueHeaderValue("boundary", boundary)
        );

        var response = await client.PostAsync(uploadUrl, requestContent);
        var responseBody = await response.Content.ReadAsStringAsync();
        Console.WriteLine($"  HTTP Status: {(int)response.StatusCode}");
        Console.WriteLine("  Respuesta SII: " + responseBody);

        // Whatever the status code, the reply is parsed; success is decided inside
        // ParseSiiResponse.
        return ParseSiiResponse(responseBody, response.StatusCode);
    }

    /// <summary>
    /// Writes one text part with CRLF line ends: a boundary line, a Content-Disposition header, a
    /// blank line, then the value.
    /// </summary>
    private static void WriteFormField(StreamWriter writer, string boundary, string name, string value)
    {
        writer.Write($"--{boundary}\r\n");
        writer.Write($"Content-Disposition: form-data; name=\"{name}\"\r\n\r\n");
        writer.Write($"{value}\r\n");
    }

    // ─────────────────────────────────────────────
    //  DTE SOAP
    // ─────────────────────────────────────────────

    private async Task<string> ObtenerTokenDteAsync()
    {
        // The same host serves both the seed and the token SOAP services for DTE.
        var host = SiiHost(_isProduction ? ProdDteHost : CertDteHost);

        var getSeedSoap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">\n<soapenv:Header/>\n<soapenv:Body>\n<getSeed/>\n</soapenv:Body>\n</soapenv:Envelope>";

        var seedUrl = $"{host}/DTEWS/CrSeed.jws";
        // The third argument becomes the quoted SOAPAction header.
        var seedResponse = await HttpPostSoapWithCert(seedUrl, getSeedSoap, "getSeed");
        // The seed may arrive HTML-escaped inside getSeedReturn; ExtractXmlValue unwraps and
        // decodes that before it looks for SEMILLA.
        var semilla = ExtractXmlValue(seedResponse, "SEMILLA");
        if (string.IsNullOrEmpty(semilla))
            throw new Exception("No se pudo obtener la semilla del SII. Respuesta: " + seedResponse);

        Console.WriteLine("  Semilla obtenida: " + semilla);
        var signedSeed = SignSeedXml(semilla);

        // The signed seed goes inside CDATA in pszXml, so its markup passes through as text
        // instead of becoming part of the SOAP XML.
        var getTokenSoap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">\n<soapenv:Header/>\n<soapenv:Body>\n<getToken>\n<pszXml><![CDATA[" + signedSeed + "]]></pszXml>\n</getToken>\n</soapenv:Body>\n</soapenv:Envelope>";

        var tokenUrl = $"{host}/DTEWS/GetTokenFromSeed.jws";
        var tokenResponse = await HttpPostSoapWithCert(tokenUrl, getTokenSoap, "getToken");
        var token = ExtractXmlValue(tokenResponse, "TOKEN");
        if (string.IsNullOrEmpty(token))
            throw new Exception("No se pudo obtener el token del SII. Respuesta: " + tokenResponse);

        return token;
    }

    private async Task<SiiResponse> UploadDteAsync(string xmlContent, string rutEmisor, string rutEnvia, string token)
    {
        // DTE uploads use the same host as DTE authentication, unlike boletas.
        var host = SiiHost(_isProduction ? ProdDteHost : CertDteHost);
        var uploadUrl = $"{host}/cgi_dte/UPL/DTEUpload";

        var (rutSender, dvSender) = SplitRut(rutEnvia);
        var (rutCompany, dvCompany) = SplitRut(rutEmisor);
        Console.WriteLine("  URL: " + uploadUrl);
        Console.WriteLine("  rutSender (persona): " + rutSender + "-" + dvSender);
        Console.WriteLine("  rutCompany (empresa): " + rutCompany + "-" + dvCompany);

        var xmlBytes = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(xmlContent);

        // Same hand-built multipart layout as the boleta upload; only the file name and the
        // handling of the token cookie differ.
        var boundary = "----" + DateTime.Now.Ticks.ToString("x");
        using var bodyStream = new MemoryStream();
        using (var writer = new StreamWriter(bodyStream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            WriteFormField(writer, boundary, "rutSender", rutSender);
            WriteFormField(writer, boundary, "dvSender", dvSender);
            WriteFormField(writer, boundary, "rutCompany", rutCompany);
            WriteFormField(writer, boundary, "dvCompany", dvCompany);

            writer.Write($"--{boundary}\r\n");
            writer.Write("Content-Disposition: form-data; name=\"archivo\"; filename=\"envio.xml\"\r\n");
            writer.Write("Content-Type: text/xml\r\n\r\n");
            writer.Flush();
            bodyStream.Write(xmlBytes, 0, xmlBytes.Length);
            writer.Write($"\r\n--{boundary}--\r\n");
            writer.Flush();
        }

        bodyStream.Position = 0;

        using var handler = CreateHandler();
        using var client = new HttpClient(handler);
        // The token is sent as a raw Cookie header rather than through a CookieContainer.
        client.DefaultRequestHeaders.Add("Cookie", "TOKEN=" + token);
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/4.0 ( compatible; PROG 1.0; Windows NT)");

        var requestContent = new StreamContent(bodyStream);
        requestContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("multipart/form-data");
        requestContent.Headers.ContentType.Parameters.Add(
            new System.Net.Http.Headers.NameValueHeaderValue("boundary", boundary)
        );

        var response = await client.PostAsync(uploadUrl, requestContent);
        var responseBody = await response.Content.ReadAsStringAsync();
        Console.WriteLine($"  HTTP Status: {(int)response.StatusCode}");
        Console.WriteLine("  Respuesta SII: " + responseBody);

        return ParseSiiResponse(responseBody, response.StatusCode);
    }

    // ─────────────────────────────────────────────
    //  SHARED HELPERS
    // ─────────────────────────────────────────────

    private string SignSeedXml(string semilla)
    {
        // Builds the seed document, signs it with an enveloped XML signature and returns the
        // serialized text for the token request.
        var doc = new XmlDocument();
        // Preserving whitespace keeps the serialized text matching the form that was digested.
        doc.PreserveWhitespace = true;
        // The seed is spliced directly into the markup and becomes the only text inside Semilla.
        doc.LoadXml("<getToken><item><Semilla>" + semilla + "</Semilla></item></getToken>");

        var signedXml = new SignedXml(doc);
        signedXml.SigningKey = _certificate.GetRSAPrivateKey();

        // An empty URI references the whole document; the enveloped transform leaves the Signature
        // element itself out of the digest.
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        // Uses SHA-1 digests, an RSA-SHA1 signature and inclusive c14n canonicalization; the token
        // service must verify under exactly these algorithms.
        reference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";

        signedXml.AddReference(reference);
        signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";

        // KeyInfo carries both the RSA public key value and the X.509 certificate.
        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new RSAKeyValue(_certificate.GetRSAPrivateKey()!));
        keyInfo.AddClause(new KeyInfoX509Data(_certificate));
        signedXml.KeyInfo = keyInfo;

        signedXml.ComputeSignature();
        var xmlSig = signedXml.GetXml();
        // The signature is appended as the last child of the root, after item, which is what makes
        // it enveloped.
        doc.DocumentElement!.AppendChild(doc.ImportNode(xmlSig, true));

        return doc.OuterXml;
    }

    /// <summary>
    /// Returns a new handler carrying the certificate; the caller owns it and disposes it together
    /// with its HttpClient.
    /// </summary>
    private HttpClientHandler CreateHandler()
    {
        var handler = new HttpClientHandler();
        handler.ClientCertificates.Add(_certificate);
        return handler;
    }

    /// <summary>
    /// Returns the body whatever the status; failures show up when the caller finds no SEMILLA or
    /// TOKEN and throws with this text.
    /// </summary>
    private async Task<string> HttpGetWithCert(string url)
    {
        using var handler = CreateHandler();
        using var client = new HttpClient(handler);
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/4.0 ( compatible; PROG 1.0; Windows NT)");
        var response = await client.GetAsync(url);
        return await response.Content.ReadAsStringAsync();
    }

    private async Task<string> HttpPostXmlWithCert(string url, string xmlContent)
    {
        using var handler = CreateHandler();
        using var client = new HttpClient(handler);
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/4.0 ( compatible; PROG 1.0; Windows NT)");
        // Sends the signed seed as UTF-8 application/xml.
        var content = new StringContent(xmlContent, System.Text.Encoding.UTF8, "application/xml");
        var response = await client.PostAsync(url, content);
        return await response.Content.ReadAsStringAsync();
    }

    private async Task<string> HttpPostSoapWithCert(string url, string soapXml, string soapAction)
    {
        using var handler = CreateHandler();
        using var client = new HttpClient(handler);
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/4.0 ( compatible; PROG 1.0; Windows NT)");
        client.DefaultRequestHeaders.Add("SOAPAction", "\"" + soapAction + "\"");
        var content = new StringContent(soapXml, System.Text.Encoding.UTF8, "text/xml");
        var response = await client.PostAsync(url, content);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Returns the trimmed text of the first element with the given name, or an empty string. It
    /// tries four ways in order: real XML parsing; unwrapping a getSeedReturn or getTokenReturn
    /// element whose HTML-escaped content is decoded and searched recursively; a literal
    /// case-insensitive tag search; and a search for the HTML-escaped tag.
    /// </summary>
    private static string ExtractXmlValue(string xmlOrHtml, string elementName)
    {
        try
        {
            var doc = new XmlDocument();
            // Bodies that are not well-formed, such as HTML or JSON, throw here, and the exception
            // is swallowed so the text searches can run.
            doc.LoadXml(xmlOrHtml);
            // GetElementsByTagName matches case-sensitively, unlike the text searches below.
            var nodes = doc.GetElementsByTagName(elementName);
            if (nodes.Count > 0) return nodes[0]!.InnerText.Trim();
        }
        catch { }

        foreach (var tag in new[] { "getSeedReturn", "getTokenReturn" })
        {
            var tagStart = xmlOrHtml.IndexOf("<" + tag, StringComparison.OrdinalIgnoreCase);
            if (tagStart >= 0)
            {
                // innerStart is the index just after the wrapper's opening tag, so attributes on
                // the wrapper are skipped.
                var innerStart = xmlOrHtml.IndexOf('>', tagStart) + 1;
                var innerEnd = xmlOrHtml.IndexOf("</" + tag + ">", innerStart, StringComparison.OrdinalIgnoreCase);
                if (innerEnd > innerStart)
                {
                    var inner = System.Net.WebUtility.HtmlDecode(xmlOrHtml.Substring(innerStart, innerEnd - innerStart));
                    // The recursion always works on a strictly shorter decoded string, so it ends.
                    var value = ExtractXmlValue(inner, elementName);
                    if (!string.IsNullOrEmpty(value)) return value;
                }
            }
        }

        // Only finds a bare tag with no attributes, e.g. "<TOKEN>abc</TOKEN>".
        var searchTag = "<" + elementName + ">";
        var closeTag = "</" + elementName + ">";
        var start = xmlOrHtml.IndexOf(searchTag, StringComparison.OrdinalIgnoreCase);
        if (start >= 0)
        {
            // Skips the "<" plus the name plus ">": for TOKEN, 5 + 2 = 7 characters.
            start += elementName.Length + 2;
            var end = xmlOrHtml.IndexOf(closeTag, start, StringComparison.OrdinalIgnoreCase);
            // end > start also rejects an empty element, which then falls through to the next
            // search.
            if (end > start) return xmlOrHtml.Substring(start, end - start).Trim();
        }

        // Covers replies in which the XML was returned HTML-escaped and not inside either known
        // wrapper.
        var escapedOpen = "&lt;" + elementName + "&gt;";
        var escapedClose = "&lt;/" + elementName + "&gt;";
        start = xmlOrHtml.IndexOf(escapedOpen, StringComparison.OrdinalIgnoreCase);
        if (start >= 0)
        {
            start += escapedOpen.Length;
            var end = xmlOrHtml.IndexOf(escapedClose, start, StringComparison.OrdinalIgnoreCase);
            if (end > start) return xmlOrHtml.Substring(start, end - start).Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds the result from the status and body. The track id is taken from the first of these
    /// that yields a value: TRACKID, TrackID, a JSON-style "trackid", a TRACKID=/: pattern, or an
    /// "Identificador del Envío" pattern.
    /// </summary>
    private static SiiResponse ParseSiiResponse(string responseBody, System.Net.HttpStatusCode statusCode)
    {
        var result = new SiiResponse { StatusCode = (int)statusCode, RawResponse = responseBody };

        var trackId = ExtractXmlValue(responseBody, "TRACKID");
        // ExtractXmlValue's first step is case-sensitive, so the mixed-case spelling gets its own
        // lookup.
        if (string.IsNullOrEmpty(trackId))
            trackId = ExtractXmlValue(responseBody, "TrackID");

        // Handles a JSON reply such as {"trackid": 12345, ...}: after the colon it skips spaces
        // and quotes, then reads up to the next quote, comma or brace, giving "12345".
        if (string.IsNullOrEmpty(trackId) && responseBody.Contains("trackid", StringComparison.OrdinalIgnoreCase))
        {
            // Only the first occurrence is used; if no colon follows it, the track id stays empty.
            var idx = responseBody.IndexOf("trackid", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var colon = responseBody.IndexOf(':', idx);
                if (colon >= 0)
                {
                    var start = colon + 1;
                    while (start < responseBody.Length && (responseBody[start] == ' ' || responseBody[start] == '"')) start++;
                    var end = start;
                    while (end < responseBody.Length && responseBody[end] != '"' && responseBody[end] != ',' && responseBody[end] != '}') end++;
                    trackId = responseBody.Substring(start, end - start).Trim();
                }
            }
        }

        if (string.IsNullOrEmpty(trackId))
        {
            // Only digits are captured, e.g. "TRACKID = 4567" gives "4567".
            var match = Regex.Match(responseBody, @"TRACKID\s*[=:]\s*(\d+)", RegexOptions.IgnoreCase);
            if (match.Success) trackId = match.Groups[1].Value;
        }

        if (string.IsNullOrEmpty(trackId))
        {
            // Accepts "Envío" or "Envio" and an optional "del", e.g. "Identificador del Envío:
            // 890" gives "890".
            var match = Regex.Match(responseBody, @"(?:Identificador|IDENTIFICADOR)\s*(?:del\s+)?(?:Env[ií]o)?\s*[=:]\s*(\d+)", RegexOptions.IgnoreCase);
            if (match.Success) trackId = match.Groups[1].Value;
        }

        result.TrackId = trackId;

        var estado = ExtractXmlValue(responseBody, "ESTADO");
        // Estado and Glosa are assigned only when found; otherwise those properties keep whatever
        // SiiResponse initializes them to.
        if (!string.IsNullOrEmpty(estado)) result.Estado = estado;

        var glosa = ExtractXmlValue(responseBody, "GLOSA");
        if (!string.IsNullOrEmpty(glosa)) result.Glosa = glosa;

        // A 200 status counts as success even when no track id was found, and a track id counts as
        // success whatever the status.
        result.Success = !string.IsNullOrEmpty(trackId) || statusCode == System.Net.HttpStatusCode.OK;
        return result;
    }

    /// <summary>
    /// Splits at the first hyphen, e.g. "1234-5" gives ("1234", "5") and "1-2-3" gives ("1",
    /// "2-3"); a value with no hyphen throws ArgumentException.
    /// </summary>
    private static (string rut, string dv) SplitRut(string rutCompleto)
    {
        rutCompleto = rutCompleto.Trim();
        var idx = rutCompleto.IndexOf('-');
        if (idx < 0)
            throw new ArgumentException($"RUT inválido (falta guión): {rutCompleto}");
        var rut = rutCompleto.Substring(0, idx);
        var dv = rutCompleto.Substring(idx + 1);
        return (rut, dv);
    }

    /// <summary>
    /// Solicita un rango de folios autorizado por el SII y baja el CAF (.xml)
    /// desde el portal de solicitud de folios del SII (dominio palena/maullin),
    /// autenticándose con el certificado digital.
    /// </summary>
    public async Task<FolioSolicitudResult> SolicitarFoliosAsync(string rutEmpresa, int tipoDocto, int cantidad, string outputPath)
    {
        // Everything except authentication runs on the DTE host; the authentication host is fixed
        // but still goes through SII_URL.
        var foliosHost = SiiHost(_isProduction ? ProdDteHost : CertDteHost);
        var autHost = SiiHost("https://herculesr.sii.cl");

        var (rutNum, dv) = SplitRut(rutEmpresa);

        // One handler and one cookie container serve all six steps, so the session cookies set
        // during authentication reach every later form post.
        using var handler = new HttpClientHandler();
        handler.ClientCertificates.Add(_certificate);
        handler.CookieContainer = new CookieContainer();
        handler.UseCookies = true;
        handler.AllowAutoRedirect = true;

        using var client = new HttpClient(handler);
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
        var latin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");

        // 1) Autenticación cert -> TOKEN
        var referencia = $"{foliosHost}/cvc_cgi/dte/of_solicita_folios_dcto";
        Console.WriteLine("  Autenticando con certificado en " + autHost + " ...");
        // The reference URL appears both in the query string and as a form field.
        var autUrl = $"{autHost}/cgi_AUT2000/CAutInicio.cgi?{referencia}";
        var autResp = await PostAsLatin1(autUrl, client, latin1, null, new Dictionary<string, string> { { "referencia", referencia } });
        // Reads the TOKEN cookie as it applies to the folio host. The flow stops here only when
        // that cookie is missing and the page contains "CONEXI"; otherwise it continues.
        var tokenCookie = handler.CookieContainer.GetCookies(new Uri(foliosHost))["TOKEN"]?.Value;
        if (string.IsNullOrEmpty(tokenCookie) && autResp.Contains("CONEXI", StringComparison.OrdinalIgnoreCase))
            throw new Exception("El SII rechazó el certificado para autenticación (no se obtuvo sesión). Verifique que el certificado esté vigente y habilitado.");
        Console.WriteLine("  Sesión iniciada.");

        // 2) Aceptar declaración previa e indicar RUT -> página de selección de tipo
        var urlDcto = $"{foliosHost}/cvc_cgi/dte/of_solicita_folios_dcto";
        // The page is fetched only for its effect on the session; its content is discarded.
        await GetAsLatin1(foliosHost + "/cvc_cgi/dte/of_solicita_folios", client, latin1, referencia);
        var pagSel = await PostAsLatin1(urlDcto, client, latin1, foliosHost + "/cvc_cgi/dte/of_solicita_folios",
            new Dictionary<string, string> { { "RUT_EMP", rutNum }, { "DV_EMP", dv }, { "ACEPTAR", "Continuar" } });

        // 3) Página de ingreso de documento -> datos detallados del CAF (precarga el RUT_EMP)
        var pagDcto = await PostAsLatin1(urlDcto, client, latin1, urlDcto,
            new Dictionary<string, string>
            {
                { "RUT_EMP", rutNum }, { "DV_EMP", dv }, { "FOLIO_INICIAL", "0" },
                { "COD_DOCTO", tipoDocto.ToString() }, { "AFECTO_IVA", "S" },
                { "ANOTACION", "N" }, { "CON_CREDITO", "" }, { "CON_AJUSTE", "" },
                { "FACTOR", "" }, { "CANT_DOCTOS", "" }
            });

        // Volcado de HTML para diagnóstico (habilitar con DEBUG_FOLIOS=1)
        if (Environment.GetEnvironmentVariable("DEBUG_FOLIOS") == "1")
        {
            try
            {
                var tmp = System.IO.Path.GetTempPath();
                System.IO.File.WriteAllText(System.IO.Path.Combine(tmp, $"folios_sel_{tipoDocto}.html"), pagSel, latin1);
                System.IO.File.WriteAllText(System.IO.Path.Combine(tmp, $"folios_pagdoc_{tipoDocto}.html"), pagDcto, latin1);
                Console.WriteLine("  [DEBUG] HTML volcado en " + tmp);
            }
            catch { }
        }

        // Input names are case-insensitive, and the page is treated as valid if any one of the
        // three expected fields is present.
        var inputsGen = ParseInputs(pagDcto);
        if (!inputsGen.ContainsKey("AFECTO_IVA") && !inputsGen.ContainsKey("CANT_DOCTOS") && !inputsGen.ContainsKey("MAX_AUTOR"))
            throw new Exception("No se pudo leer la pantalla de folios para el tipo " + tipoDocto + ". El SII pudo no autorizar ese tipo de documento para este RUT. Respuesta: " + Resumen(pagDcto));

        // Tope autorizado por el SII
        var maxAutor = int.TryParse(inputsGen.GetValueOrDefault("MAX_AUTOR", "0"), out var ma0) ? ma0 : 0;
        var disp = int.TryParse(inputsGen.GetValueOrDefault("FOLIOS_DISP", "0"), out var dp0) ? dp0 : 0;
        if (maxAutor > 0)
        {
            Console.WriteLine($"  Tipo {tipoDocto}: máximo autorizado {maxAutor}, disponibles {disp}.");
            if (cantidad > maxAutor)
                throw new Exception($"La cantidad solicitada ({cantidad}) supera el máximo autorizado por el SII ({maxAutor}) para el tipo {tipoDocto}.");
        }

        // 4) Confirmar solicitud y cantidad -> página de confirmación
        inputsGen["COD_DOCTO"] = tipoDocto.ToString();
        inputsGen["CANT_DOCTOS"] = cantidad.ToString();
        inputsGen["ACEPTAR"] = "Solicitar Numeración";
        var confUrl = $"{foliosHost}/cvc_cgi/dte/of_confirma_folio";
        var pagConf = await PostAsLatin1(confUrl, client, latin1, urlDcto, inputsGen);
        var inputsConf = ParseInputs(pagConf);
        // The presence of FOLIO_INI is what distinguishes a confirmation page from an error page.
        if (!inputsConf.ContainsKey("FOLIO_INI"))
            throw new Exception("No se pudo confirmar la solicitud de folios. Respuesta: " + Resumen(pagConf));

        // 5) Generar folios -> página con enlace de descarga del CAF
        inputsConf["ACEPTAR"] = "Obtener Folios";
        var genUrl = $"{foliosHost}/cvc_cgi/dte/of_genera_folio";
        var pagGen = await PostAsLatin1(genUrl, client, latin1, confUrl, inputsConf);
        var inputsFinales = ParseInputs(pagGen);
        if (!inputsFinales.ContainsKey("FOLIO_INI"))
            throw new Exception("La generación de folios no devolvió el enlace de descarga. Respuesta: " + Resumen(pagGen));

        // 6) Descargar el CAF (archivo XML del SII)
        inputsFinales["ACEPTAR"] = "AQUI";
        var dlUrl = $"{foliosHost}/cvc_cgi/dte/of_genera_archivo";
        // The raw response is used so the file bytes can be saved exactly as received.
        var dlResp = await PostAsLatin1Raw(dlUrl, client, latin1, genUrl, inputsFinales);
        var bytes = await dlResp.Content.ReadAsByteArrayAsync();
        // The text is decoded only to check for the AUTORIZACION and CAF markers; the original
        // bytes are what get written.
        var cafText = latin1.GetString(bytes);

        if (!cafText.Contains("<AUTORIZACION", StringComparison.OrdinalIgnoreCase) || !cafText.Contains("<CAF", StringComparison.OrdinalIgnoreCase))
            throw new Exception("El SII no devolvió un CAF válido. Respuesta: " + Resumen(cafText));

        // Overwrites any existing file at outputPath.
        File.WriteAllBytes(outputPath, bytes);
        return new FolioSolicitudResult
        {
            TipoDocto = tipoDocto,
            FolioDesde = int.TryParse(inputsFinales.GetValueOrDefault("FOLIO_INI", "0"), out var fi) ? fi : 0,
            FolioHasta = int.TryParse(inputsFinales.GetValueOrDefault("FOLIO_FIN", "0"), out var ff) ? ff : 0,
            Archivo = outputPath
        };
    }

    /// <summary>
    /// Replaces tags with spaces, decodes entities and collapses whitespace, then caps the result
    /// at 300 characters plus "...", e.g. 450 characters of text become 303.
    /// </summary>
    private static string Resumen(string html)
    {
        // Quita tags y compacta para mensajes de error legibles
        var texto = Regex.Replace(html, "<[^>]*>", " ");
        texto = System.Net.WebUtility.HtmlDecode(texto);
        texto = Regex.Replace(texto, @"\s+", " ").Trim();
        return texto.Length > 300 ? texto.Substring(0, 300) + "..." : texto;
    }

    /// <summary>
    /// The body is decoded as Latin-1 regardless of any charset the server declares.
    /// </summary>
    private async Task<string> GetAsLatin1(string url, HttpClient client, System.Text.Encoding latin1, string? referer)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(referer)) req.Headers.Referrer = new Uri(referer);
        var resp = await client.SendAsync(req);
        return latin1.GetString(await resp.Content.ReadAsByteArrayAsync());
    }

    /// <summary>
    /// Builds a form body from the fields joined with "&amp;", each name and value Latin-1
    /// URL-encoded, and returns the response unread so the caller chooses how to read it.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsLatin1Raw(string url, HttpClient client, System.Text.Encoding latin1, string? referer, Dictionary<string, string> fields)
    {
        var body = string.Join("&", fields.Select(kv => UrlEncodeLatin1(kv.Key) + "=" + UrlEncodeLatin1(kv.Value)));
        var req = new HttpRequestMessage(HttpMethod.Post, url);
        // The Referer is added only when one is given; the form steps pass the previous page's
        // URL.
        if (!string.IsNullOrEmpty(referer)) req.Headers.Referrer = new Uri(referer);
        req.Content = new ByteArrayContent(latin1.GetBytes(body));
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
        return await client.SendAsync(req);
    }

    private async Task<string> PostAsLatin1(string url, HttpClient client, System.Text.Encoding latin1, string? referer, Dictionary<string, string> fields)
    {
        var resp = await PostAsLatin1Raw(url, client, latin1, referer, fields);
        return latin1.GetString(await resp.Content.ReadAsByteArrayAsync());
    }

    // URL-encode en Latin-1: cada byte significativo se codifica con %XX (evita "?" para 'Ñ').
    private static string UrlEncodeLatin1(string s)
    {
        var bytes = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(s ?? "");
        var sb = new System.Text.StringBuilder();
        foreach (var b in bytes)
        {
            char c = (char)b;
            bool unreserved = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                            || c == '-' || c == '_' || c == '.' || c == '*';
            if (unreserved) sb.Append(c);
            else if (c == ' ') sb.Append('+');
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Maps each input tag's name to its HTML-decoded value; later tags with the same name
    /// overwrite earlier ones, and tags without a value map to "".
    /// </summary>
    private static Dictionary<string, string> ParseInputs(string html)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(html, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
        {
            var tag = m.Value;
            // Names are limited to letters, digits and underscores; a tag whose name has other
            // characters is skipped.
            var nameMatch = Regex.Match(tag, "name\\s*=\\s*\"?([A-Za-z0-9_]+)\"?", RegexOptions.IgnoreCase);
            if (!nameMatch.Success) continue;
            var name = nameMatch.Groups[1].Value;
            var value = "";
            // A double-quoted value is tried first; otherwise the value runs until whitespace or
            // ">", e.g. value=20 gives "20".
            var valueMatch = Regex.Match(tag, "value\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (valueMatch.Success) value = valueMatch.Groups[1].Value;
            else
            {
                var valueMatch2 = Regex.Match(tag, @"value\s*=\s*([^\s>]+)", RegexOptions.IgnoreCase);
                if (valueMatch2.Success) value = valueMatch2.Groups[1].Value;
            }
            dict[name] = System.Net.WebUtility.HtmlDecode(value);
        }
        return dict;
    }
}
