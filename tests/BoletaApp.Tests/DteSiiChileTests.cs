using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DteSiiChile.Models;
using DteSiiChile.Services;

namespace BoletaApp.Tests;

public class DteSiiChileTests
{
    [Fact]
    public void ProcessSetBoletas_FirmaElSetCadaDteYCadaTimbre()
    {
        var caf = CafParser.ParseFromString(Fixtures.Caf(39, 1, 50));
        var processor = new DteProcessor(Fixtures.Cert());

        var envio = processor.ProcessSetBoletas(new List<DteDocument>
        {
            Fixtures.Documento(39, 1), Fixtures.Documento(39, 2, "Ñandú <grande> de más de cuarenta caracteres")
        }, caf);

        Assert.True(Fixtures.FirmasValidas(envio));
        var dtes = Fixtures.Trozos(envio, "DTE");
        Assert.Equal(2, dtes.Count);
        Assert.All(dtes, dte => Assert.True(Fixtures.FirmasValidas(dte)));

        using var rsapk = RSA.Create();
        rsapk.ImportParameters(new RSAParameters
        {
            Modulus = Convert.FromBase64String(caf.RsaPublicKeyModulus),
            Exponent = Convert.FromBase64String(caf.RsaPublicKeyExponent),
        });
        foreach (var ted in Fixtures.Trozos(envio, "TED"))
        {
            var dd = Fixtures.Trozos(ted, "DD")[0];
            var frmt = Regex.Match(ted, "<FRMT[^>]*>([^<]+)</FRMT>").Groups[1].Value;
            Assert.True(rsapk.VerifyData(Encoding.Latin1.GetBytes(dd), Convert.FromBase64String(frmt),
                HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        }
        Assert.Contains("<IT1>Ñandú &lt;grande&gt; de más de cuarenta caract</IT1>", envio);
    }

    [Fact]
    public void ProcessDual_FacturaConLlaveEnPartes_MismoDteEnAmbosEnvios()
    {
        var caf = CafParser.ParseFromString(Fixtures.Caf(33, 10, 20, parts: true));
        var processor = new DteProcessor(Fixtures.Cert());

        var (sii, cliente) = processor.ProcessDual(Fixtures.Documento(33, 15), caf);

        Assert.True(Fixtures.FirmasValidas(sii));
        Assert.True(Fixtures.FirmasValidas(cliente));
        var dte = Assert.Single(Fixtures.Trozos(sii, "DTE"));
        Assert.Equal(dte, Assert.Single(Fixtures.Trozos(cliente, "DTE")));
        Assert.True(Fixtures.FirmasValidas(dte));
        Assert.StartsWith("<EnvioDTE", sii[sii.IndexOf("<Envio")..]);
        Assert.Contains("<RutReceptor>60803000-K</RutReceptor>", sii);
        Assert.Contains("<RutReceptor>77777777-7</RutReceptor>", cliente);
    }

    [Fact]
    public void ProcessFromXml_LeeUnEnvioDeLaLibreriaConSuCaratula()
    {
        var caf = CafParser.ParseFromString(Fixtures.Caf(39, 1, 50));
        var processor = new DteProcessor(Fixtures.Cert());
        var path = Path.GetTempFileName();
        var original = Fixtures.Documento(39, 7);
        original.NumeroResolucion = 80;
        original.Items[0].Cantidad = 1.5;
        var cultura = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new("es-CL");
        try { processor.ProcessDual(original, caf, path); }
        finally { System.Globalization.CultureInfo.CurrentCulture = cultura; }

        var again = processor.ProcessFromXml(path, caf);

        Assert.True(Fixtures.FirmasValidas(again));
        Assert.Contains("<Folio>7</Folio>", again);
        Assert.Contains("<FchResol>2011-01-14</FchResol>", again);
        Assert.Contains("<NroResol>80</NroResol>", again);
        Assert.Contains("<RutEnvia>11111111-1</RutEnvia>", again);
        Assert.Contains("<NmbItem>Pan amasado</NmbItem>", again);
        Assert.Contains("<QtyItem>1.5</QtyItem>", again);
        File.Delete(path);
    }

    [Theory]
    [InlineData(51, 39, "fuera del rango")]
    [InlineData(5, 41, "no coincide con el CAF")]
    [InlineData(5, 39, "FchResol")]
    public void ProcessDual_RechazaLoQueNoCalzaConElCaf(int folio, int tipo, string error)
    {
        var caf = CafParser.ParseFromString(Fixtures.Caf(39, 1, 50));
        var dte = Fixtures.Documento(tipo, folio);
        if (error == "FchResol") dte.FechaResolucion = "";

        var ex = Assert.Throws<ArgumentException>(() => new DteProcessor(Fixtures.Cert()).ProcessDual(dte, caf));
        Assert.Contains(error, ex.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CafParser_LeeConYSinEspacioDeNombresDelSii(bool ns)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, Fixtures.Caf(39, 101, 150, ns));

        var caf = CafParser.Parse(path);

        Assert.Equal((39, 101, 150, Fixtures.RutEmisor, 100), (caf.TipoDte, caf.FolioDesde, caf.FolioHasta, caf.RutEmisor, caf.Idk));
        Assert.Contains("-----BEGIN RSA PRIVATE KEY-----", caf.RsaPrivateKeyPem);
        Assert.False(string.IsNullOrEmpty(caf.RsaPublicKeyModulus));
        Assert.StartsWith("<CAF", caf.CafXml);
        File.Delete(path);
    }

    [Theory]
    [InlineData("<AUTORIZACION><X/></AUTORIZACION>", "No se encontró el nodo CAF")]
    [InlineData("<AUTORIZACION><CAF version=\"1.0\"><FRMA/></CAF></AUTORIZACION>", "No se encontró el nodo DA")]
    public void CafParser_ErroresClaros(string xml, string error)
    {
        var ex = Assert.Throws<InvalidOperationException>(() => CafParser.ParseFromString(xml));
        Assert.Contains(error, ex.Message);
    }
}
