using BoletaApp.Core;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace BoletaApp;

public partial class ConfigPage : ContentPage
{
    private readonly BoletaService _svc = BoletaService.Instance;

    public ConfigPage()
    {
        InitializeComponent();
        ProdSwitch.Toggled += (s, e) =>
        {
            ProdLabel.Text = ProdSwitch.IsToggled ? "PRODUCCIÓN (folios reales)" : "Certificación (pruebas)";
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _svc.Load();
        var e = _svc.Emisor;
        RutEntry.Text = e.Rut;
        RutEnviaEntry.Text = e.RutEnvia;
        RznEntry.Text = e.RazonSocial;
        GiroEntry.Text = e.Giro;
        DirEntry.Text = e.Direccion;
        ComunaEntry.Text = e.Comuna;
        CiudadEntry.Text = e.Ciudad;
        ActecoEntry.Text = e.Acteco > 0 ? e.Acteco.ToString() : "";
        CorreoEntry.Text = e.Correo;
        TelefonoEntry.Text = e.Telefono;
        FchResolEntry.Text = e.FchResol;
        NroResolEntry.Text = e.NroResol.ToString();
        LogoLabel.Text = !string.IsNullOrEmpty(e.LogoPath) && File.Exists(e.LogoPath) ? "Logo: cargado ✓" : "Logo: no cargado";
        RefreshLockUi();

        ProdSwitch.IsToggled = _svc.Settings.IsProduction;
        ProdLabel.Text = _svc.Settings.IsProduction ? "PRODUCCIÓN (folios reales)" : "Certificación (pruebas)";
        AnchoPicker.SelectedIndex = _svc.Settings.AnchoMm >= 80 ? 1 : 0;
        CertLabel.Text = _svc.Settings.HayCert ? "Certificado cargado ✓" : "No cargado";
        CafLabel.Text = _svc.Settings.HayCaf
            ? $"CAF tipo {_svc.Settings.CafTipo}: folios {_svc.Settings.FolioDesde}-{_svc.Settings.FolioHasta} (próximo #{_svc.Settings.ProximoFolio})"
            : "No cargado";
    }

    private static async Task<byte[]> ReadPickedBytes(FileResult file)
    {
        try
        {
            using var src = await file.OpenReadAsync();
            using var ms = new MemoryStream();
            await src.CopyToAsync(ms);
            return ms.ToArray();
        }
        catch
        {
            // fallback: leer por ruta (Android con MANAGE_EXTERNAL_STORAGE)
            return File.ReadAllBytes(file.FullPath);
        }
    }

    private async Task<bool> EnsureStoragePermissionAsync()
    {
#if ANDROID
        if ((int)Android.OS.Build.VERSION.SdkInt >= 30)
        {
            if (Android.OS.Environment.IsExternalStorageManager) return true;
            var go = await DisplayAlert("Permiso necesario",
                "Para poder leer el certificado, el CAF o la licencia desde tus carpetas, activa " +
                "\"Permitir acceso a todos los archivos\" para Boletas. Luego vuelve y toca de nuevo el botón.",
                "Abrir ajustes", "Cancelar");
            if (go)
            {
                try
                {
                    var act = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? Android.App.Application.Context;
                    var i = new Android.Content.Intent(
                        Android.Provider.Settings.ActionManageAppAllFilesAccessPermission,
                        Android.Net.Uri.Parse("package:" + Android.App.Application.Context.PackageName));
                    i.AddFlags(Android.Content.ActivityFlags.NewTask);
                    act.StartActivity(i);
                }
                catch
                {
                    var act = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? Android.App.Application.Context;
                    var i = new Android.Content.Intent(Android.Provider.Settings.ActionManageAllFilesAccessPermission);
                    i.AddFlags(Android.Content.ActivityFlags.NewTask);
                    act.StartActivity(i);
                }
            }
            return false;
        }
#endif
        var status = await Permissions.RequestAsync<Permissions.StorageRead>();
        return status == PermissionStatus.Granted;
    }

    private async void OnPickCert(object sender, EventArgs e)
    {
        try
        {
            if (!await EnsureStoragePermissionAsync()) return;
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Selecciona el .pfx" });
            if (file == null) return;
            if (string.IsNullOrEmpty(PassEntry.Text))
            {
                await DisplayAlert("Clave", "Escribe primero la clave del certificado.", "OK");
                return;
            }
            var bytes = await ReadPickedBytes(file);
            _svc.CargarCertificadoDesdeBytes(bytes, PassEntry.Text);
            var rut = _svc.LeerRutDelCertificado();
            CertLabel.Text = "Certificado cargado ✓";
            if (!string.IsNullOrWhiteSpace(rut))
            {
                RutEnviaEntry.Text = rut;
                _svc.Emisor.RutEnvia = rut;
                _svc.SaveEmisor();
                StatusLabel.Text = "Certificado guardado. RUT envía: " + rut;
            }
            else
            {
                StatusLabel.Text = "Certificado guardado. Escribe el RUT que envía (el del .pfx).";
            }
        }
        catch (Exception ex) { await DisplayAlert("Error", ex.Message, "OK"); }
    }

    private async void OnPickLogo(object sender, EventArgs e)
    {
        try
        {
            if (!await EnsureStoragePermissionAsync()) return;
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Selecciona el logo (PNG/JPG)",
                FileTypes = FilePickerFileType.Images,
            });
            if (file == null) return;
            Directory.CreateDirectory(AppStore.DataDir);
            var ext = Path.GetExtension(file.FileName);
            if (string.IsNullOrEmpty(ext)) ext = ".png";
            var dest = Path.Combine(AppStore.DataDir, "logo" + ext);
            using (var src = await file.OpenReadAsync())
            using (var dst = File.Create(dest))
                await src.CopyToAsync(dst);
            _svc.Emisor.LogoPath = dest;
            _svc.SaveEmisor();
            LogoLabel.Text      = "Logo: cargado ✓";
            StatusLabel.TextColor = Color.FromArgb("#0A6E4F");
            StatusLabel.Text      = "Logo guardado.";
        }
        catch (Exception ex) { await DisplayAlert("Error al cargar logo", ex.Message, "OK"); }
    }

    private async void OnPickCaf(object sender, EventArgs e)
    {
        try
        {
            if (!await EnsureStoragePermissionAsync()) return;
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Selecciona el CAF (.xml)" });
            if (file == null) return;
            var bytes = await ReadPickedBytes(file);
            var msg = _svc.CargarCafDesdeBytes(bytes);
            CafLabel.Text = $"CAF tipo {_svc.Settings.CafTipo}: folios {_svc.Settings.FolioDesde}-{_svc.Settings.FolioHasta} (próximo #{_svc.Settings.ProximoFolio})";
            StatusLabel.Text = msg;
        }
        catch (Exception ex) { await DisplayAlert("Error al leer CAF", ex.Message, "OK"); }
    }

    private async void OnPedirFolios(object sender, EventArgs e)
    {
        try
        {
            if (!_svc.Settings.HayCert)
            {
                await DisplayAlert("Falta certificado", "Carga primero el certificado (.pfx).", "OK");
                return;
            }
            _svc.Emisor.Rut = RutEntry.Text?.Trim() ?? "";
            _svc.SaveEmisor();
            _svc.Settings.Ambiente = ProdSwitch.IsToggled ? "prod" : "cert";
            _svc.SaveSettings();

            if (!int.TryParse(CantFoliosEntry.Text?.Trim(), out var cant) || cant <= 0)
            {
                await DisplayAlert("Cantidad", "Escribe una cantidad de folios válida.", "OK");
                return;
            }

            string amb = _svc.Settings.IsProduction ? "PRODUCCIÓN" : "certificación";
            if (!await DisplayAlert("Pedir folios 39",
                $"Se pedirán {cant} folios tipo 39 en {amb} para el RUT {_svc.Emisor.Rut}. ¿Continuar?",
                "Sí, pedir", "Cancelar"))
                return;

            SetFoliosBusy(true);
            StatusLabel.TextColor = Color.FromArgb("#0A6E4F");
            StatusLabel.Text = "Autenticando con el SII y pidiendo folios...";
            var msg = await _svc.PedirFoliosAsync(cant, 39);
            CafLabel.Text = $"CAF tipo {_svc.Settings.CafTipo}: folios {_svc.Settings.FolioDesde}-{_svc.Settings.FolioHasta} (próximo #{_svc.Settings.ProximoFolio})";
            StatusLabel.Text = msg;
            await DisplayAlert("Folios obtenidos", msg, "OK");
        }
        catch (Exception ex)
        {
            StatusLabel.TextColor = Color.FromArgb("#C0392B");
            StatusLabel.Text = "No se pudieron pedir folios: " + ex.Message;
            await DisplayAlert("Error al pedir folios", ex.Message, "OK");
        }
        finally { SetFoliosBusy(false); }
    }

    private void SetFoliosBusy(bool b)
    {
        FoliosBusy.IsRunning = b;
        FoliosBusy.IsVisible = b;
    }

    // ---- Bloqueo por RUT (licencia y/o PIN) ----
    private void RefreshLockUi()
    {
        bool fijo = _svc.EstaAmarrada; // amarrada por licencia o por PIN

        if (fijo)
        {
            RutEntry.Text = _svc.RutAmarrado;
            _svc.Emisor.Rut = _svc.RutAmarrado;
        }
        RutEntry.IsEnabled = !fijo;

        string tag = _svc.AmarreDeFabrica ? " (de fábrica)"
                   : _svc.AmarrePorLicencia ? " (por licencia)" : "";
        if (fijo)
            LockStatusLabel.Text = "🔒 Amarrada al RUT " + _svc.RutAmarrado + tag;
        else if (_svc.RequiereLicencia)
            LockStatusLabel.Text = "⛔ App SIN activar: importa la licencia (.lic) para poder emitir.";
        else
            LockStatusLabel.Text = "🔓 Sin amarre (uso general)";
        LockStatusLabel.TextColor = (!fijo && _svc.RequiereLicencia)
            ? Color.FromArgb("#B00020") : Color.FromArgb("#0A6E4F");

        LicensePanel.IsVisible = !_svc.AmarreInmutable;
        LockPanel.IsVisible = !fijo && !_svc.AmarreInmutable && !_svc.RequiereLicencia;
        UnlockPanel.IsVisible = fijo && !_svc.AmarreInmutable;
    }

    private async void OnImportLicencia(object sender, EventArgs e)
    {
        try
        {
            if (!await EnsureStoragePermissionAsync()) return;
            var types = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.Android, new[] { "*/*" } },
                { DevicePlatform.iOS, new[] { "public.item" } },
                { DevicePlatform.WinUI, new[] { ".lic", ".txt", ".json" } },
                { DevicePlatform.macOS, new[] { "public.item" } },
            });
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Selecciona la licencia (.lic)",
                FileTypes = types,
            });
            if (file == null) return;
            var bytes = await ReadPickedBytes(file);
            var json = System.Text.Encoding.UTF8.GetString(bytes);
            string rut = _svc.ImportarLicenciaDesdeJson(json);
            RefreshLockUi();
            StatusLabel.TextColor = Color.FromArgb("#0A6E4F");
            StatusLabel.Text = "Licencia válida. App amarrada al RUT " + rut + " ✓";
            await DisplayAlert("Licencia importada",
                "La app quedó amarrada al RUT emisor " + rut + ". Solo emitirá boletas para ese RUT " +
                "(el certificado puede ser de otro titular autorizado).", "OK");
        }
        catch (Exception ex) { await DisplayAlert("No se pudo importar la licencia", ex.Message, "OK"); }
    }

    private async void OnAmarrar(object sender, EventArgs e)
    {
        try
        {
            string rut = RutEntry.Text?.Trim() ?? "";
            string pin = AdminPinEntry.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(rut))
            {
                await DisplayAlert("RUT", "Escribe primero el RUT del emisor arriba.", "OK");
                return;
            }
            if (!await DisplayAlert("Amarrar app",
                    "La app quedará amarrada al RUT " + rut + " y solo aceptará el certificado de ese RUT. " +
                    "Para soltarla habrá que ingresar el PIN. ¿Continuar?",
                    "Sí, amarrar", "Cancelar")) return;
            _svc.AmarrarRut(rut, pin);
            AdminPinEntry.Text = "";
            RefreshLockUi();
            StatusLabel.TextColor = Color.FromArgb("#0A6E4F");
            StatusLabel.Text = "App amarrada al RUT " + _svc.RutAmarrado + " ✓";
        }
        catch (Exception ex) { await DisplayAlert("No se pudo amarrar", ex.Message, "OK"); }
    }

    private async void OnSoltar(object sender, EventArgs e)
    {
        try
        {
            string pin = UnlockPinEntry.Text?.Trim() ?? "";
            _svc.SoltarAmarre(pin);
            UnlockPinEntry.Text = "";
            RefreshLockUi();
            StatusLabel.TextColor = Color.FromArgb("#0A6E4F");
            StatusLabel.Text = "Amarre quitado. La app vuelve a uso general.";
        }
        catch (Exception ex) { await DisplayAlert("No se pudo soltar", ex.Message, "OK"); }
    }

    private void OnGuardar(object sender, EventArgs e)
    {
        var emisor = _svc.Emisor;
        emisor.Rut          = _svc.EstaAmarrada ? _svc.RutAmarrado : (RutEntry.Text?.Trim() ?? "");
        emisor.RutEnvia     = RutEnviaEntry.Text?.Trim() ?? "";
        emisor.RazonSocial  = RznEntry.Text?.Trim() ?? "";
        emisor.Giro         = GiroEntry.Text?.Trim() ?? "";
        emisor.Direccion    = DirEntry.Text?.Trim() ?? "";
        emisor.Comuna       = ComunaEntry.Text?.Trim() ?? "";
        emisor.Ciudad       = CiudadEntry.Text?.Trim() ?? "";
        emisor.Correo       = CorreoEntry.Text?.Trim() ?? "";
        emisor.Telefono     = TelefonoEntry.Text?.Trim() ?? "";
        int.TryParse(ActecoEntry.Text, out var aco);
        emisor.Acteco       = aco;
        emisor.FchResol     = string.IsNullOrWhiteSpace(FchResolEntry.Text) ? "2011-01-14" : FchResolEntry.Text.Trim();
        int.TryParse(NroResolEntry.Text, out var nr);
        emisor.NroResol     = nr;
        _svc.SaveEmisor();

        _svc.Settings.Ambiente = ProdSwitch.IsToggled ? "prod" : "cert";
        _svc.Settings.AnchoMm = AnchoPicker.SelectedIndex == 1 ? 80 : 58;
        _svc.SaveSettings();

        StatusLabel.TextColor = Color.FromArgb("#0A6E4F");
        StatusLabel.Text = "Configuración guardada ✓";
    }
}
