/*
 * Lists the emission history from the shared BoletaService instance, reloading it each time the
 * page appears. Each row's buttons pass their BoletaRecord as CommandParameter to handlers that
 * print it, share the rendered boleta or share its XML through PrintHelper. Failures are shown in
 * an alert.
 */
using BoletaApp.Core;

namespace BoletaApp;

public partial class HistorialPage : ContentPage
{
    private readonly BoletaService _svc = BoletaService.Instance;

    public HistorialPage() => InitializeComponent();

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _svc.Load();
        // Clearing ItemsSource before reassigning makes the list rebind even when Historial is the
        // same collection object as before.
        HistView.ItemsSource = null;
        HistView.ItemsSource = _svc.Historial;
    }

    private async void OnImprimir(object sender, EventArgs e)
    {
        // A sender that is not a Button carrying a BoletaRecord is ignored silently. Because the
        // handler is async void, errors are caught here rather than thrown.
        if (sender is Button b && b.CommandParameter is BoletaRecord r)
        {
            // Uses the current Emisor and width, not the values in effect when the boleta was
            // emitted.
            try { PrintHelper.Imprimir(r, _svc.Emisor, _svc.Settings.AnchoMm); }
            catch (Exception ex) { await DisplayAlert("Impresión", ex.Message, "OK"); }
        }
    }

    private async void OnCompartir(object sender, EventArgs e)
    {
        if (sender is Button b && b.CommandParameter is BoletaRecord r)
        {
            try { await PrintHelper.ShareBoleta(r, _svc.Emisor, _svc.Settings.AnchoMm); }
            catch (Exception ex) { await DisplayAlert("Compartir", ex.Message, "OK"); }
        }
    }

    private async void OnCompartirXml(object sender, EventArgs e)
    {
        if (sender is Button b && b.CommandParameter is BoletaRecord r)
        {
            try { await PrintHelper.ShareXml(r); }
            catch (Exception ex) { await DisplayAlert("XML", ex.Message, "OK"); }
        }
    }
}
