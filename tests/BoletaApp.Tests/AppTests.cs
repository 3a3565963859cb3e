/*
 * Drives the app through AppHost: a test starts a host over its own temporary data folder, works
 * the pages by finding controls by placeholder or text and firing their events, and answers file
 * picks and dialogs with the lines given to Responder. It then checks labels, the JSON files
 * written to that folder and the state of BoletaService. The emission tests expect each attempt to
 * stop before a boleta is stored, at the license check at the latest. CalcularTotales is the one
 * test that runs without a host.
 */
using System.Text;
using System.Text.Json;
using BoletaApp.Core;

namespace BoletaApp.Tests;

public class AppTests
{
    [Fact]
    public void Inicio_TresPestanas_YConfigGuardaYVuelveAMostrar()
    {
        using var host = new AppHost();
        // The three tabs must come in this order, since Page<T> and the tab titles are read from
        // Tabs.Children.
        Assert.Equal(new[] { "Emitir", "Historial", "Config" }, host.Tabs.Children.Select(t => t.Title));
        var config = host.Page<ConfigPage>();
        config.SendAppearing();

        AppHost.Find<Entry>(config, "Razón social").Text = "Panadería Ñuble";
        AppHost.Find<Entry>(config, "RUT emisor (ej: 11111111-1)").Text = "76543210-3";
        AppHost.Find<Entry>(config, "N° resolución").Text = "80";
        // Together these two controls are expected to yield Ambiente "cert" and AnchoMm 80 in
        // settings.json below.
        AppHost.All<Switch>(config).Single().IsToggled = false;
        AppHost.All<Picker>(config).Single().SelectedIndex = 1;
        AppHost.Find<Button>(config, "GUARDAR").SendClicked();

        // GUARDAR writes the emitter to emisor.json and the settings to settings.json, both in the
        // folder named by BOLETA_DATA_DIR.
        var emisor = JsonDocument.Parse(File.ReadAllText(Path.Combine(host.Dir, "emisor.json"))).RootElement;
        Assert.Equal("Panadería Ñuble", emisor.GetProperty("RazonSocial").GetString());
        Assert.Equal(80, emisor.GetProperty("NroResol").GetInt32());
        var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(host.Dir, "settings.json"))).RootElement;
        Assert.Equal("cert", settings.GetProperty("Ambiente").GetString());
        Assert.Equal(80, settings.GetProperty("AnchoMm").GetInt32());

        // These edits are not saved; showing the page again must reload the saved values over
        // them.
        AppHost.Find<Entry>(config, "Razón social").Text = "";
        AppHost.All<Picker>(config).Single().SelectedIndex = 0;
        AppHost.Show(config);
        Assert.Equal("Panadería Ñuble", AppHost.Find<Entry>(config, "Razón social").Text);
        Assert.Equal("76543210-3", AppHost.Find<Entry>(config, "RUT emisor (ej: 11111111-1)").Text);
        Assert.Equal(1, AppHost.All<Picker>(config).Single().SelectedIndex);
        Assert.False(AppHost.All<Switch>(config).Single().IsToggled);
    }

    [Fact]
    public void Certificado_SinClaveSeAvisa_ConClaveSeGuardaYLlenaElRutEnvia()
    {
        using var host = new AppHost();
        var config = host.Page<ConfigPage>();
        config.SendAppearing();
        var pfx = Path.Combine(host.Dir, "firma.pfx");
        File.WriteAllBytes(pfx, Fixtures.Pfx("secreta", "12345678-5"));
        var boton = AppHost.Find<Button>(config, "Elegir archivo .pfx");

        // Two answers are queued: the path for the file pick and OK for the alert. With no
        // password typed, the pick is refused and no certificate is stored.
        var salida = host.Responder(pfx, "OK");
        boton.SendClicked();
        Assert.Contains("Escribe primero la clave del certificado.", salida.ToString());
        Assert.False(host.Svc.Settings.HayCert);

        AppHost.Find<Entry>(config, "Clave del certificado").Text = "secreta";
        // Only the file pick is answered this time.
        host.Responder(pfx);
        boton.SendClicked();
        Assert.Equal("Certificado cargado ✓", config.FindByName<Label>("CertLabel").Text);
        // The RUT given to Fixtures.Pfx is expected back in the sender field and in
        // Emisor.RutEnvia.
        Assert.Equal("12345678-5", AppHost.Find<Entry>(config, "RUT que envía = RUT del certificado (.pfx)").Text);
        Assert.True(host.Svc.Settings.HayCert);
        Assert.Equal("12345678-5", host.Svc.Emisor.RutEnvia);
    }

    [Fact]
    public void Certificado_ClaveErradaNoGuardaNada()
    {
        using var host = new AppHost();

        // A wrong password must throw and leave neither the HayCert flag nor a copied
        // certificado.pfx behind.
        Assert.ThrowsAny<Exception>(() => host.Svc.CargarCertificadoDesdeBytes(Fixtures.Pfx("secreta"), "otra"));
        Assert.False(host.Svc.Settings.HayCert);
        Assert.False(File.Exists(Path.Combine(host.Dir, "certificado.pfx")));
    }

    [Fact]
    public void Caf_MuestraTipoYRango_YFijaElProximoFolio()
    {
        using var host = new AppHost();
        var config = host.Page<ConfigPage>();
        var caf = Path.Combine(host.Dir, "caf.xml");
        File.WriteAllText(caf, Fixtures.Caf(39, 101, 150));

        host.Responder(caf);
        AppHost.Find<Button>(config, "Cargar CAF (.xml)").SendClicked();

        Assert.Equal("CAF tipo 39: folios 101-150 (próximo #101)", config.FindByName<Label>("CafLabel").Text);
        Assert.Equal("CAF tipo 39 cargado: folios 101-150", config.FindByName<Label>("StatusLabel").Text);
        var s = host.Svc.Settings;
        Assert.Equal((39, 101, 150, 101), (s.CafTipo, s.FolioDesde, s.FolioHasta, s.ProximoFolio));
        Assert.True(s.HayCaf);
        // The loaded CAF is copied into the data folder under a name per type, caf_39.xml here.
        Assert.Equal(Path.Combine(host.Dir, "caf_39.xml"), s.CafPath);

        // Reloaded after folio 102 was sent (and 110 rejected), the CAF goes on from 103.
        host.Svc.Historial.AddRange([new BoletaRecord { Tipo = 39, Folio = 110 }, new BoletaRecord { Tipo = 39, Folio = 102, TrackId = "7" }]);
        host.Responder(caf);
        AppHost.Find<Button>(config, "Cargar CAF (.xml)").SendClicked();
        // Of the two records only the one with a TrackId counts, so the next folio is 102 + 1; the
        // range itself stays 101-150.
        Assert.Equal("CAF tipo 39: folios 101-150 (próximo #103)", config.FindByName<Label>("CafLabel").Text);
    }

    [Fact]
    public void AmarreConPin_PinCortoRechazado_SoltarSoloConElPinCorrecto()
    {
        using var host = new AppHost();

        // A two-digit PIN is refused. Assert.Throws<Exception> matches the exact type only, so the
        // refusal must be a plain Exception.
        Assert.Throws<Exception>(() => host.Svc.AmarrarRut("76543210-3", "12"));
        Assert.False(host.Svc.EstaAmarrada);

        host.Svc.AmarrarRut("76543210-3", "4321");
        Assert.Equal("76543210-3", host.Svc.RutAmarrado);
        // Once bound, RutMatches rejects a RUT other than the bound one.
        Assert.False(LicenseConfig.RutMatches(host.Svc.Settings, "11111111-1"));

        // Releasing with the wrong PIN throws and keeps the binding.
        Assert.Throws<Exception>(() => host.Svc.SoltarAmarre("1234"));
        Assert.True(host.Svc.EstaAmarrada);
        host.Svc.SoltarAmarre("4321");
        Assert.False(host.Svc.EstaAmarrada);
    }

    [Fact]
    public void Licencia_AlteradaEsRechazada_YLaAppSigueSinActivar()
    {
        using var host = new AppHost();
        var config = host.Page<ConfigPage>();
        config.SendAppearing();
        var lic = Path.Combine(host.Dir, "boletas.lic");
        // The file's signature does not match its content, so the import must fail and leave the
        // app neither bound nor activated.
        File.WriteAllText(lic, $"{{\"rut\":\"76543210-3\",\"sig\":\"{Convert.ToBase64String(new byte[256])}\"}}");

        var salida = host.Responder(lic);
        AppHost.Find<Button>(config, "Importar licencia (.lic)").SendClicked();

        Assert.Contains("No se pudo importar la licencia: Licencia inválida", salida.ToString());
        Assert.Contains("App SIN activar", config.FindByName<Label>("LockStatusLabel").Text);
        Assert.False(host.Svc.EstaAmarrada);
        Assert.False(host.Svc.Activada);
        // A license with no sig field gives null as well.
        Assert.Null(LicenseConfig.VerifyLicense("{\"rut\":\"76543210-3\"}"));
    }

    [Fact]
    public void PedirFolios_TrasConfirmar_SeDetieneEnLaLicencia()
    {
        using var host = new AppHost();
        host.Svc.CargarCertificadoDesdeBytes(Fixtures.Pfx("clave"), "clave");
        var config = host.Page<ConfigPage>();
        config.SendAppearing();
        AppHost.Find<Entry>(config, "RUT emisor (ej: 11111111-1)").Text = Fixtures.RutEmisor;

        // With a certificate and an emitter RUT in place, the request passes the confirmation,
        // answered with "Sí, pedir", and stops at the license check.
        var salida = host.Responder("Sí, pedir");
        AppHost.Find<Button>(config, "Pedir folios 39").SendClicked();

        Assert.Contains("¿Continuar?", salida.ToString());
        Assert.StartsWith("No se pudieron pedir folios: Esta app requiere una licencia", config.FindByName<Label>("StatusLabel").Text);
    }

    /// <summary>
    /// Prices include IVA. Row 1: 600 + 2 × 200 = 1000, all taxed, so neto is 1000 / 1.19 = 840.3,
    /// kept as 840, and IVA is 160. Row 2: 500 taxed gives neto 420 and IVA 80, beside 2 × 250 =
    /// 500 exento. Row 3: type 41 makes the whole 1000 exento even though no line is marked exempt.
    /// </summary>
    [Theory]
    [InlineData(39, false, 840, 160, 0, 1000)]
    [InlineData(39, true, 420, 80, 500, 1000)]
    [InlineData(41, false, 0, 0, 1000, 1000)]
    public void CalcularTotales_AfectaExentaYLineasExentas(int tipo, bool lineaExenta, long neto, long iva, long exento, long total)
    {
        var items = new List<BoletaLineItem>
        {
            new() { Nombre = "A", Cantidad = 1, PrecioUnitario = lineaExenta ? 500 : 600 },
            new() { Nombre = "B", Cantidad = 2, PrecioUnitario = lineaExenta ? 250 : 200, Exento = lineaExenta },
        };

        Assert.Equal((neto, iva, exento, total), BoletaService.Instance.CalcularTotales(items, tipo));
    }

    [Fact]
    public async Task Emitir_RechazosAntesDelEnvio_HastaLaLicencia()
    {
        using var host = new AppHost();
        var svc = host.Svc;
        var item = new BoletaLineItem { Nombre = "Pan", Cantidad = 1, PrecioUnitario = 1000 };
        async Task<string> Emitir(params BoletaLineItem[] items) => (await svc.EmitirAsync(items.ToList(), 39)).Mensaje;

        // Each check is cleared in turn so the next one surfaces, in the order EmitirAsync is
        // expected to apply them.
        Assert.Equal("Agrega al menos un ítem.", await Emitir());
        Assert.Equal("Todos los ítems necesitan nombre.", await Emitir(new BoletaLineItem { PrecioUnitario = 5 }));
        Assert.Equal("Cantidad y precio deben ser mayores que 0.", await Emitir(new BoletaLineItem { Nombre = "x" }));
        Assert.StartsWith("Falta el certificado", await Emitir(item));
        svc.CargarCertificadoDesdeBytes(Fixtures.Pfx("clave"), "clave");
        Assert.StartsWith("Falta el CAF", await Emitir(item));
        // A type 41 CAF is loaded first to hit the type check, then one of type 39.
        svc.CargarCafDesdeBytes(Encoding.UTF8.GetBytes(Fixtures.Caf(41, 1, 10)));
        Assert.Equal("El CAF cargado es tipo 41, pero la boleta es tipo 39.", await Emitir(item));
        svc.CargarCafDesdeBytes(Encoding.UTF8.GetBytes(Fixtures.Caf(39, 1, 10)));
        Assert.Equal("Falta configurar los datos del emisor.", await Emitir(item));
        // Setting the emitter RUT alone is enough to pass the emitter-data check.
        svc.Emisor.Rut = Fixtures.RutEmisor;
        Assert.StartsWith("Esta app requiere una licencia.", await Emitir(item));
        // None of the refused attempts may reach the historial.
        Assert.Empty(svc.Historial);
    }

    [Fact]
    public void EmitirPage_ItemsTotalYFolio()
    {
        using var host = new AppHost();
        host.Svc.CargarCafDesdeBytes(Encoding.UTF8.GetBytes(Fixtures.Caf(39, 101, 150)));
        var page = host.Page<EmitirPage>();
        // Showing the page fills the folio field with the CAF's next folio, and ↺ puts that value
        // back after a manual edit.
        AppHost.Show(page);
        var folio = AppHost.Find<Entry>(page, "Folio");
        Assert.Equal("101", folio.Text);
        folio.Text = "120";
        AppHost.Find<Button>(page, "↺").SendClicked();
        Assert.Equal("101", folio.Text);

        void Agregar(string nombre, string precio, bool exento)
        {
            AppHost.Find<Entry>(page, "Nombre del producto/servicio").Text = nombre;
            AppHost.Find<Entry>(page, "Precio (con IVA)").Text = precio;
            AppHost.All<CheckBox>(page).Single().IsChecked = exento;
            AppHost.Find<Button>(page, "+ Agregar").SendClicked();
        }
        Agregar("Pan", "1000", false);
        Agregar("Libro", "500", true);
        // The value is the last Label beside the TOTAL caption: Pan 1000 plus Libro 500, exempt,
        // gives 1500.
        var total = AppHost.Find<Label>(page, "TOTAL").Parent.LogicalChildren.OfType<Label>().Last();
        Assert.Equal($"${1500:N0}", total.Text);

        var list = AppHost.All<CollectionView>(page).Single();
        // The row template is built by hand and bound to the first item, so its ✕ can be clicked
        // without a rendered list. Removing Pan leaves 500 and only the exempt Libro.
        var fila = (View)list.ItemTemplate.CreateContent();
        fila.BindingContext = list.ItemsSource.Cast<BoletaLineItem>().First();
        AppHost.Find<Button>(fila, "✕").SendClicked();
        Assert.Equal($"${500:N0}", total.Text);
        Assert.True(list.ItemsSource.Cast<BoletaLineItem>().Single().Exento);

        // With no certificate loaded, the refusal must show on the page.
        AppHost.Find<Button>(page, "EMITIR BOLETA").SendClicked();
        Assert.Contains(AppHost.All<Label>(page), l => l.Text?.StartsWith("Falta el certificado") == true);
    }

    [Fact]
    public async Task Boleta_ImagenPorAnchoPdfImpresionYCompartir()
    {
        using var host = new AppHost();
        var rec = new BoletaRecord
        {
            Folio = 7, Tipo = 39, Fecha = DateTime.Now, Total = 1000, Iva = 160, Neto = 840,
            Items = { new BoletaLineItem { Nombre = "Pan", Cantidad = 1, PrecioUnitario = 1000 } },
        };
        var emisor = new EmisorConfig { Rut = Fixtures.RutEmisor, RazonSocial = "Panadería" };

        // The paper width picks the image width: 58 mm gives 384 px and 80 mm gives 576 px.
        var sinLogo = Android.Graphics.BitmapFactory.DecodeFile(ReceiptRenderer.RenderPng(rec, emisor, 58))!;
        Assert.Equal(384, sinLogo.Width);
        var png = ReceiptRenderer.RenderPng(rec, emisor, 80);
        Assert.Equal(576, Android.Graphics.BitmapFactory.DecodeFile(png)!.Width);
        // The 80 mm receipt is reused as a logo, and a logo must make the image taller.
        emisor.LogoPath = png;
        Assert.True(Android.Graphics.BitmapFactory.DecodeFile(ReceiptRenderer.RenderPng(rec, emisor, 58))!.Height > sinLogo.Height);
        Assert.StartsWith("%PDF", File.ReadAllText(ReceiptRenderer.PngToPdf(png)));

        // Printing writes Boleta_{folio}.png under print in the data folder.
        PrintHelper.Imprimir(rec, emisor, 58);
        Assert.Equal(384, Android.Graphics.BitmapFactory.DecodeFile(Path.Combine(host.Dir, "print", "Boleta_7.png"))!.Width);

        // Sharing writes boleta_{tipo}_{folio}.pdf under share. Sharing the XML throws until the
        // record's XmlFile exists, and then it is copied unchanged.
        await PrintHelper.ShareBoleta(rec, emisor, 58);
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(host.Dir, "share", "boleta_39_7.pdf")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => PrintHelper.ShareXml(rec));
        rec.XmlFile = Path.Combine(host.Dir, "boleta_39_7.xml");
        File.WriteAllText(rec.XmlFile, "<EnvioBOLETA/>");
        await PrintHelper.ShareXml(rec);
        Assert.Equal("<EnvioBOLETA/>", File.ReadAllText(Path.Combine(host.Dir, "share", "boleta_39_7.xml")));
    }

    [Fact]
    public void Historial_MuestraLasBoletasGuardadasAlAparecer()
    {
        using var host = new AppHost();
        var page = host.Page<HistorialPage>();
        // With an empty historial the list starts empty.
        page.SendAppearing();
        var list = AppHost.All<CollectionView>(page).Single();
        Assert.Empty(list.ItemsSource.Cast<object>());

        host.Svc.Historial.Insert(0, new BoletaRecord { Folio = 12, Tipo = 39, Total = 990, Estado = "Enviada", TrackId = "555" });
        // The record is saved, then the page is shown again, and the list must pick it up on
        // appearing.
        host.Svc.SaveHistorial();
        AppHost.Show(page);

        var rec = Assert.Single(list.ItemsSource.Cast<BoletaRecord>());
        // The row's first label carries both the folio, as #12, and the TrackID.
        var fila = (View)list.ItemTemplate.CreateContent();
        fila.BindingContext = rec;
        Assert.StartsWith("#12", AppHost.All<Label>(fila).First().Text);
        Assert.Contains("TrackID 555", AppHost.All<Label>(fila).First().Text);
    }
}
