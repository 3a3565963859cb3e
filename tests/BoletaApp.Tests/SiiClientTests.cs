using System.Text.Json;
using DteSiiChile.Models;
using DteSiiChile.Services;

namespace BoletaApp.Tests;

/// <summary>The stand-in SII, started in-process on a free loopback port, with SII_URL pointing at it.</summary>
public sealed class SiiEnLinea : IAsyncLifetime
{
    private Microsoft.AspNetCore.Builder.WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        _app = SiiServer.SiiStandIn.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("SII_URL", _app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("SII_URL", null);
        await _app.DisposeAsync();
    }
}

public class SiiClientTests : IClassFixture<SiiEnLinea>
{
    private readonly SiiClient _client = new(Fixtures.Cert());

    private async Task<CafData> PedirCaf(int tipo, int cantidad, int desde)
    {
        var path = Path.GetTempFileName();
        var result = await _client.SolicitarFoliosAsync(Fixtures.RutEmisor, tipo, cantidad, path);
        var caf = CafParser.Parse(path);
        Assert.Equal((tipo, desde, desde + cantidad - 1), (caf.TipoDte, caf.FolioDesde, caf.FolioHasta));
        Assert.Equal((desde, desde + cantidad - 1), (result.FolioDesde, result.FolioHasta));
        File.Delete(path);
        return caf;
    }

    [Fact]
    public async Task SolicitarFolios_RangosSeguidos_YMasDelMaximoEsRechazado()
    {
        await PedirCaf(52, 10, 1);
        await PedirCaf(52, 5, 11);

        var ex = await Assert.ThrowsAsync<Exception>(() => _client.SolicitarFoliosAsync(Fixtures.RutEmisor, 52, 501, Path.GetTempFileName()));
        Assert.Contains("supera el máximo autorizado por el SII (500)", ex.Message);
    }

    [Fact]
    public async Task EnviarBoleta_AceptadaConTrackId_YAlteradaDespuesDeFirmarEsRechazada()
    {
        var caf = await PedirCaf(39, 3, 1);
        var processor = new DteProcessor(Fixtures.Cert());
        var envio = processor.ProcessSetBoletas(new List<DteDocument> { Fixtures.Documento(39, 1) }, caf);

        var resp = await _client.EnviarBoletaAsync(envio, Fixtures.RutEmisor, "11111111-1");
        Assert.False(string.IsNullOrEmpty(resp.TrackId));
        var estado = JsonDocument.Parse(await _client.ConsultarEstadoBoletaAsync(Fixtures.RutEmisor, resp.TrackId)).RootElement;
        Assert.Equal("EPR", estado.GetProperty("estado").GetString());
        Assert.Equal(1, estado.GetProperty("estadistica")[0].GetProperty("aceptados").GetInt32());

        var alterado = processor.ProcessSetBoletas(new List<DteDocument> { Fixtures.Documento(39, 2) }, caf)
            .Replace("<MntTotal>1000</MntTotal>", "<MntTotal>10</MntTotal>");
        resp = await _client.EnviarBoletaAsync(alterado, Fixtures.RutEmisor, "11111111-1");
        estado = JsonDocument.Parse(await _client.ConsultarEstadoBoletaAsync(Fixtures.RutEmisor, resp.TrackId)).RootElement;
        Assert.Equal(1, estado.GetProperty("estadistica")[0].GetProperty("rechazados").GetInt32());

        Assert.Contains("No existe el envío", await _client.ConsultarEstadoBoletaAsync(Fixtures.RutEmisor, "999999"));
    }

    [Fact]
    public async Task EnviarDte_FacturaRecibeTrackId()
    {
        var caf = await PedirCaf(33, 2, 1);
        var (sii, _) = new DteProcessor(Fixtures.Cert()).ProcessDual(Fixtures.Documento(33, 1), caf);

        var resp = await _client.EnviarDteAsync(sii, Fixtures.RutEmisor, "11111111-1");

        Assert.Matches(@"^\d+$", resp.TrackId);
    }
}
