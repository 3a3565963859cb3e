/*
 * Shares or prints a stored boleta on Android. ReceiptRenderer draws the receipt as a PNG at the
 * given width in millimetres. The PNG is then either turned into a PDF for the share sheet, or
 * decoded into a bitmap and sent to the Android print framework scaled to fit. The XML saved at
 * emission can also be shared as it is.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace BoletaApp.Core;

public static class PrintHelper
{
    public static async Task ShareBoleta(BoletaRecord rec, EmisorConfig emisor, int anchoMm)
    {
        // PNG de la boleta convertido a PDF para compartir.
        var png = ReceiptRenderer.RenderPng(rec, emisor, anchoMm);
        var pdf = ReceiptRenderer.PngToPdf(png);
        await Share.Default.RequestAsync(new ShareFileRequest { Title = $"Boleta {rec.Folio}", File = new ShareFile(pdf) });
    }

    public static async Task ShareXml(BoletaRecord rec)
    {
        // Throws when no XML path was recorded or the file no longer exists.
        if (string.IsNullOrEmpty(rec.XmlFile) || !File.Exists(rec.XmlFile))
            throw new FileNotFoundException("No se encontró el XML de esta boleta.");
        await Share.Default.RequestAsync(new ShareFileRequest { Title = $"XML Boleta {rec.Folio}", File = new ShareFile(rec.XmlFile) });
    }

    /// <summary>Imprime la boleta usando el motor de impresión de Android (incluye Imprimir a PDF).</summary>
    public static void Imprimir(BoletaRecord rec, EmisorConfig emisor, int anchoMm)
    {
        Android.Graphics.Bitmap bmp = Android.Graphics.BitmapFactory.DecodeFile(ReceiptRenderer.RenderPng(rec, emisor, anchoMm));
        // If the PNG cannot be decoded, printing silently does nothing.
        if (bmp == null) return;
        var ctx = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        var printHelper = new AndroidX.Print.PrintHelper(ctx) { ScaleMode = AndroidX.Print.PrintHelper.ScaleModeFit };
        printHelper.PrintBitmap($"Boleta_{rec.Folio}", bmp);
    }
}
