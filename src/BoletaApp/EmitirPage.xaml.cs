/*
 * A point-of-sale form that collects line items into a list bound to ItemsView and shows a running
 * total from the shared BoletaService's CalcularTotales. Each time the page appears, it reloads
 * the service settings and refreshes the environment label, the remaining-folio summary and the
 * suggested folio. Emitting sends a copy of the items, the selected type and an optional typed
 * folio to EmitirAsync. The items are cleared only when that call succeeds and returns a record,
 * and the user can then share a printable copy.
 */
using BoletaApp.Core;
using DteSiiChile.Models;

namespace BoletaApp;

public partial class EmitirPage : ContentPage
{
    /// <summary>
    /// Every add, remove or clear of this collection in the page is followed by RecalcTotal, so
    /// TotalLabel stays in step with the list.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<BoletaLineItem> _items = new();
    private readonly BoletaService _svc = BoletaService.Instance;

    public EmitirPage()
    {
        InitializeComponent();
        ItemsView.ItemsSource = _items;
        TipoPicker.SelectedIndex = 0;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Load runs before RefreshHeader so the labels read the current Settings, not values from
        // an earlier visit.
        _svc.Load();
        RefreshHeader();
    }

    /// <summary>
    /// Index 1 gives Sii.Tipos.BoletaExenta; any other index, including -1 when nothing is
    /// selected, gives the literal 39.
    /// </summary>
    private int TipoSeleccionado => TipoPicker.SelectedIndex == 1 ? Sii.Tipos.BoletaExenta : 39;

    private void RefreshHeader()
    {
        AmbienteLabel.Text = _svc.Settings.IsProduction ? "● PRODUCCIÓN" : "● certificación";
        AmbienteLabel.TextColor = _svc.Settings.IsProduction
            ? Color.FromArgb("#C0392B") : Color.FromArgb("#0A6E4F");

        if (_svc.Settings.HayCaf)
        {
            FoliosLabel.Text = $"CAF tipo {_svc.Settings.CafTipo}: quedan {_svc.Settings.FoliosDisponibles} folios (rango {_svc.Settings.FolioDesde}-{_svc.Settings.FolioHasta})";
            // The field is filled only when blank, so a folio the user typed survives leaving and
            // returning to the page.
            if (string.IsNullOrWhiteSpace(FolioEntry.Text))
                FolioEntry.Text = _svc.Settings.ProximoFolio.ToString();
        }
        else FoliosLabel.Text = "Sin CAF cargado — ve a Config.";
    }

    private void OnResetFolio(object sender, EventArgs e)
    {
        FolioEntry.Text = _svc.Settings.ProximoFolio.ToString();
        StatusLabel.Text = "";
    }

    private void OnTipoChanged(object sender, EventArgs e) => RecalcTotal();

    private void OnAddItem(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NombreEntry.Text))
        {
            StatusLabel.Text = "Escribe el nombre del ítem."; return;
        }
        // A failed parse leaves 0, so a blank or non-numeric quantity becomes 1, while a blank or
        // non-numeric price is rejected. Parsing uses the current culture.
        decimal.TryParse(CantEntry.Text, out var cant);
        decimal.TryParse(PrecioEntry.Text, out var precio);
        if (cant <= 0) cant = 1;
        if (precio <= 0) { StatusLabel.Text = "Precio inválido."; return; }

        // Exento is fixed when the item is added: switching the type afterwards changes only the
        // type passed to the total calculation, not the flags of existing items.
        _items.Add(new BoletaLineItem
        {
            Codigo = CodigoEntry.Text?.Trim() ?? "",
            Nombre = NombreEntry.Text.Trim(),
            Cantidad = cant,
            PrecioUnitario = precio,
            Exento = ExentoCheck.IsChecked || TipoSeleccionado == Sii.Tipos.BoletaExenta,
        });

        CodigoEntry.Text = "";
        NombreEntry.Text = "";
        CantEntry.Text = "1";
        PrecioEntry.Text = "";
        ExentoCheck.IsChecked = false;
        StatusLabel.Text = "";
        RecalcTotal();
    }

    private void OnRemoveItem(object sender, EventArgs e)
    {
        if (sender is Button b && b.CommandParameter is BoletaLineItem li)
        {
            _items.Remove(li);
            RecalcTotal();
        }
    }

    private void RecalcTotal()
    {
        // Only the fourth value of the tuple is used, and the service gets a copy of the list.
        var (_, _, _, total) = _svc.CalcularTotales(_items.ToList(), TipoSeleccionado);
        TotalLabel.Text = $"${total:N0}";
    }

    private async void OnEmitir(object sender, EventArgs e)
    {
        if (_items.Count == 0)
        {
            StatusLabel.Text = "Agrega al menos un ítem."; return;
        }

        // A blank field leaves the override null, so the service picks the folio. Text like "0" or
        // "abc" stops here before the page goes busy.
        int? folioOverride = null;
        if (!string.IsNullOrWhiteSpace(FolioEntry.Text))
        {
            if (!int.TryParse(FolioEntry.Text.Trim(), out var f) || f <= 0)
            {
                StatusLabel.TextColor = Color.FromArgb("#C0392B");
                StatusLabel.Text = "Folio inválido.";
                return;
            }
            folioOverride = f;
        }

        SetBusy(true);
        StatusLabel.Text = "Firmando y enviando al SII...";

        var result = await _svc.EmitirAsync(_items.ToList(), TipoSeleccionado, folioOverride);

        SetBusy(false);
        RefreshHeader();
        // The field is reset after both success and failure, discarding any typed override.
        FolioEntry.Text = _svc.Settings.ProximoFolio.ToString();

        StatusLabel.TextColor = result.Ok ? Color.FromArgb("#0A6E4F") : Color.FromArgb("#C0392B");
        StatusLabel.Text = result.Mensaje;

        // On failure the items stay in the list so the user can retry.
        if (result.Ok && result.Record != null)
        {
            _items.Clear();
            RecalcTotal();
            var print = await DisplayAlert("Boleta emitida",
                $"Boleta #{result.Record.Folio} enviada.\nTrackID: {result.Record.TrackId}",
                "Imprimir / Compartir", "Listo");
            if (print)
            {
                // Share errors are caught and shown, so they never escape this async void handler.
                try { await PrintHelper.ShareBoleta(result.Record, _svc.Emisor, _svc.Settings.AnchoMm); }
                catch (Exception ex) { await DisplayAlert("Compartir", ex.Message, "OK"); }
            }
        }
        else
        {
            await DisplayAlert("No se pudo emitir", result.Mensaje, "OK");
        }
    }

    private void SetBusy(bool b)
    {
        Busy.IsRunning = b; Busy.IsVisible = b;
        EmitirBtn.IsEnabled = !b;
    }
}
