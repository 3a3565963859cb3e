using System.Text;
using DteSiiChile.Models;
using ZXing;
using ZXing.Common;
using ZXing.PDF417;
using ZXing.Rendering;
using Android.Graphics;
using Android.Graphics.Pdf;
using PageInfo = Android.Graphics.Pdf.PdfDocument.PageInfo;
using Paint = Android.Graphics.Paint;

namespace BoletaApp.Core;

/// <summary>
/// Renderiza la boleta como imagen y la convierte en un PDF de una sola página.
///
/// Cada línea de texto se dibuja manualmente en un Canvas de Android con un alto de línea
/// fijo (sin el espacio extra entre líneas).
///
/// El alto de la imagen NO es fijo: un primer pase mide el contenido y el segundo dibuja en
/// un lienzo de ese alto exacto (el mismo cálculo en los dos pases garantiza que se ocupen
/// líneas idénticas, de modo que nada se corta ni queda blanco).
/// </summary>
public static class ReceiptRenderer
{
    private const int Gap = 7;   // separación fija entre líneas

    /// <summary>
    /// Anything under 80 is treated as 58mm paper. For example, 58 gives 384 px and 80 or more
    /// gives 576 px.
    /// </summary>
    public static int WidthPxFor(int mm) => mm < 80 ? 384 : 576;   // 58mm / 80mm

    private static readonly string[] Meses =
    {
        "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
    };

    /// <summary>
    /// dt.Month runs from 1 to 12, so Meses[0] is only padding to make the index line up.
    /// </summary>
    private static string FormatFecha(DateTime dt) => $"{dt.Day:00} {Meses[dt.Month]} de  {dt.Year}";

    /// <summary>
    /// Devuelve el elemento &lt;TED&gt;...&lt;/TED&gt; del DTE firmado (DTE.Documento.TED).
    /// </summary>
    public static string? ExtractTed(string? xmlFile)
    {
        try
        {
            if (xmlFile is null || !File.Exists(xmlFile)) return null;
            // The file is read as ISO-8859-1, so accented characters in the XML come through as
            // text before the TED is cut out.
            string txt = File.ReadAllText(xmlFile, Encoding.GetEncoding("ISO-8859-1"));
            // This takes the first "<TED" and the first "</TED>". If the closing tag comes before
            // the opening one, end - start is negative and Substring throws. The catch then
            // returns null.
            int start = txt.IndexOf("<TED", StringComparison.OrdinalIgnoreCase);
            int end = txt.IndexOf("</TED>", StringComparison.OrdinalIgnoreCase);
            if (start < 0 || end < 0) return null;
            return txt.Substring(start, end - start + "</TED>".Length);
        }
        catch { return null; }
    }

    private static Bitmap? Pdf417(string content, int width)
    {
        try
        {
            var bw = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.PDF_417,
                Options = new PDF417EncodingOptions
                {
                    Width = width, Height = width / 3, Margin = 0
                }
            };
            PixelData pd = bw.Write(content);
            int w = pd.Width, h = pd.Height;
            // PixelData en BGRA; lo pasamos a ARGB
            int[] px = new int[w * h];
            for (int i = 0; i < w * h; i++)
            {
                // Each source pixel takes 4 bytes in B, G, R, A order. Alpha is ignored and forced
                // to opaque.
                int o = i * 4;
                byte b = pd.Pixels[o], g = pd.Pixels[o + 1], r = pd.Pixels[o + 2];
                // The unchecked cast lets the 0xFF000000 mask become a negative int without a
                // compile error.
                px[i] = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
            }
            Bitmap bmp = Bitmap.CreateBitmap(w, h, Bitmap.Config.Argb8888!)!;
            bmp.SetPixels(px, 0, w, 0, 0, w, h);
            return bmp;
        }
        catch { return null; }
    }

    private static Paint P(float size, bool boldFace = false, Android.Graphics.Color? color = null,
                          bool italicFace = false)
    {
        var p = new Paint { Color = color ?? Android.Graphics.Color.Black, TextSize = size, AntiAlias = true };
        p.FakeBoldText = boldFace;
        if (italicFace)
            p.SetTypeface(Typeface.Create(Typeface.Default, TypefaceStyle.Italic));
        return p;
    }

    /// <summary>Parte un texto en varias líneas por palabras para que cada una no exceda el ancho.</summary>
    private static List<string> Wrap(string txt, Paint p, float maxW)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(txt)) return lines;
        var words = txt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cur = "";
        foreach (var w in words)
        {
            string test = cur.Length == 0 ? w : cur + " " + w;
            // A word is pushed to a new line only when the current line already has text. A single
            // word wider than maxW stays alone on its line and may overflow.
            if (p.MeasureText(test) > maxW && cur.Length > 0)
            {
                lines.Add(cur);
                cur = w;
            }
            else
                cur = test;
        }
        if (cur.Length > 0) lines.Add(cur);
        // This is reached only when the text is all spaces. The original string is kept as one
        // line so callers still advance y.
        if (lines.Count == 0) lines.Add(txt);
        return lines;
    }

    /// <summary>La razón social en una sola línea: achica la fuente solo si no entra.</summary>
    private static Paint FitOneLine(string txt, float startSize, float minSize, float maxW,
                                    bool boldFace = false)
    {
        float size = startSize;
        Paint p = P(size, boldFace);
        // The size goes down 1 px at a time and stops at minSize even if the text still doesn't
        // fit. For example, 24f to 13f is at most 11 steps.
        while (p.MeasureText(txt) > maxW && size > minSize)
        {
            size -= 1;
            p.TextSize = size;
        }
        return p;
    }

    /// <summary>Renderiza la boleta a PNG y devuelve la ruta del archivo.</summary>
    public static string RenderPng(BoletaRecord rec, EmisorConfig emisor, int widthMm)
    {
        int W = WidthPxFor(widthMm);          // 384 (58mm) / 576 (80mm)
        int pad = 14;                          // margen lateral

        var norm = P(19);
        var small = P(16);
        var italic = P(16, italicFace: true);
        var bold = P(19, true);
        var boldBig = P(22, true);
        var redBold = P(16, true, Android.Graphics.Color.Argb(255, 200, 40, 40));
        var redSmall = P(14, color: Android.Graphics.Color.Argb(255, 200, 40, 40));
        // The same paint also sets the line height of the business name, so a shrunken font takes
        // up less vertical space.
        var razon = FitOneLine(emisor.RazonSocial, 24f, 13f, W - pad * 2, true);

        string? ted = ExtractTed(rec.XmlFile);
        float cw = W - pad * 2;                       // ancho útil del contenido
        // With no TED, or a failed encode, the barcode is left out and the stamp text is still
        // drawn.
        Bitmap? bc = ted != null ? Pdf417(ted, (int)cw) : null;
        // The logo is limited to 60% of the content width. For 80mm paper that is 328 px, so a
        // 1000x500 logo becomes 328x164.
        Bitmap? logo = LoadLogo(emisor.LogoPath, (int)(cw * 0.6f));

        // dash: ---- del resumen, dimensionado al ancho de papel.
        string dash = new string('-', widthMm >= 80 ? 46 : 30);
        // Tipo 41 gets the exempt title. Every other value gets the regular title.
        string tipoNombre = rec.Tipo == Sii.Tipos.BoletaExenta ? "BOLETA EXENTA ELECTRONICA" : "BOLETA ELECTRONICA";

        // —— Función de dibujo única con altura dinámica ——
        // El primer pase mide (c = null) y obtiene la altura; el segundo dibuja en un lienzo
        // de esa altura exacta. El mismo cálculo es la única fuente de líneas, por eso no
        // se puede cortar ni dejar un blanco inferior.
        float MeasureDraw(Canvas? c)
        {
            // Any y step added only when c != null would break the measured height.
            float y = pad;

            // —— Cabecera ——
            if (logo != null)
            {
                c?.DrawBitmap(logo, (W - logo.Width) / 2f, y, null);
                y += logo.Height + 10;
            }
            y = Text(c, emisor.RazonSocial, razon, y);
            y = Text(c, "RUT:" + emisor.Rut, norm, y);
            if (!string.IsNullOrWhiteSpace(emisor.Giro))
                y = TextWrap(c, emisor.Giro, italic, y);
            if (!string.IsNullOrWhiteSpace(emisor.Correo))
                y = Text(c, "Correo " + emisor.Correo, small, y);
            if (!string.IsNullOrWhiteSpace(emisor.Telefono))
                y = Text(c, "Telefono " + emisor.Telefono, small, y);
            y += 6f;

            // —— Título ——
            y = Text(c, $"{tipoNombre} Nro:  {rec.Folio}", boldBig, y);
            y += 2f;
            string dir = emisor.Direccion;
            // Commune and city are added only when they are present, so missing parts leave no
            // double spaces.
            if (!string.IsNullOrWhiteSpace(emisor.Comuna)) dir += " " + emisor.Comuna;
            if (!string.IsNullOrWhiteSpace(emisor.Ciudad)) dir += " " + emisor.Ciudad;
            if (!string.IsNullOrWhiteSpace(dir))
                y = TextWrap(c, dir, small, y);
            y = Text(c, FormatFecha(rec.Fecha), norm, y);
            y += 6f;

            // —— Detalle ——
            y = Left(c, "Forma de Pago :", bold, y);
            y = Left(c, dash, small, y);
            y = Dual(c, "COD", "DESC", bold, y);
            y = Left(c, "CANT / PRECIO UNI / SUBTOTAL", bold, y);
            y = Left(c, dash, small, y);
            foreach (var it in rec.Items)
            {
                string name = (string.IsNullOrWhiteSpace(it.Codigo) ? "" : it.Codigo.Trim() + "  ") + it.Nombre;
                foreach (var ln in Wrap(name, norm, cw))
                    y = Left(c, ln, norm, y);
                // Whole quantities print without decimals. For example, 2.0 prints as "2", 1.5 as
                // "1.5" and 0.1234 as "0.123".
                string qty = it.Cantidad == Math.Truncate(it.Cantidad) ? ((long)it.Cantidad).ToString()
                                                                       : it.Cantidad.ToString("0.###");
                string tag = it.Exento ? " (E)" : "";
                y = Left(c, $"{qty} x {it.PrecioUnitario:N0}   {it.MontoLinea:N0}{tag}", norm, y);
                y += 4f;
            }
            y += 4f;

            // —— Totales ——
            y = Dual(c, "TOTAL", rec.Total.ToString("N0"), boldBig, y);
            // The IVA line is left out when IVA is zero or negative.
            if (rec.Iva > 0)
                y = Dual(c, "El IVA de esta boleta es :", rec.Iva.ToString("N0"), bold, y);
            y += 10f;

            // —— PDF417 ——
            if (bc != null)
            {
                c?.DrawBitmap(bc, (W - bc.Width) / 2f, y, null);
                y += bc.Height + 10;
            }
            y = Text(c, "Timbre Electronico SII", redBold, y);
            // If the resolution date can't be parsed, the raw text is printed in place of the
            // year.
            string yres = DateTime.TryParse(emisor.FchResol, out var dr) ? dr.Year.ToString() : emisor.FchResol;
            y = Text(c, $"Res. {emisor.NroResol} de {yres}", redBold, y);
            y = Text(c, "Consulte su boleta en www.sii.cl", redSmall, y);
            y += pad;

            return y;
        }

        // —— helpers de dibujo ——
        // Cada helper avanza EXACTAMENTE (textSize + Gap).
        float Left(Canvas? cv, string txt, Paint p, float top)
        {
            // The y step still happens when the text is empty, so a blank line takes the same
            // space in both passes.
            if (cv != null && !string.IsNullOrEmpty(txt))
                cv.DrawText(txt, pad, top + p.TextSize, p);
            return top + p.TextSize + Gap;
        }
        float Text(Canvas? cv, string txt, Paint p, float top)
        {
            if (cv != null && !string.IsNullOrEmpty(txt))
                cv.DrawText(txt, (W - p.MeasureText(txt)) / 2f, top + p.TextSize, p);
            return top + p.TextSize + Gap;
        }
        float TextWrap(Canvas? cv, string txt, Paint p, float top)
        {
            foreach (var ln in Wrap(txt, p, cw))
                top = Text(cv, ln, p, top);
            return top;
        }
        float Dual(Canvas? cv, string l, string r, Paint p, float top)
        {
            if (cv != null)
            {
                cv.DrawText(l, pad, top + p.TextSize, p);
                // The right-hand text is aligned against the right margin by its measured width.
                cv.DrawText(r, W - pad - p.MeasureText(r), top + p.TextSize, p);
            }
            return top + p.TextSize + Gap;
        }

        // The first pass gets the height with a null canvas. Rounding up keeps the last line's
        // fractional pixel inside the bitmap. The second pass must run the same code, so every
        // step of y matches.
        int height = (int)Math.Ceiling(MeasureDraw(null));

        var bmp = Bitmap.CreateBitmap(W, height, Bitmap.Config.Argb8888!)!;
        var cv = new Canvas(bmp);
        cv.DrawColor(Android.Graphics.Color.White);
        MeasureDraw(cv);

        // The file name comes from type and folio, so rendering the same document again overwrites
        // its PNG.
        string path = System.IO.Path.Combine(AppStore.DataDir, $"boleta_{rec.Tipo}_{rec.Folio}.png");
        using (var fso = File.Create(path))
            bmp.Compress(Bitmap.CompressFormat.Png!, 100, fso);
        return path;
    }

    /// <summary>Convierte un PNG en un PDF de una sola página.</summary>
    public static string PngToPdf(string pngPath)
    {
        var bmp = BitmapFactory.DecodeFile(pngPath)!;
        var doc = new PdfDocument();
        // The page takes the bitmap's pixel size, so the whole image fits on one page at scale 1.
        var info = new PageInfo.Builder(bmp.Width, bmp.Height, 1).Create();
        var page = doc.StartPage(info);
        page.Canvas.DrawBitmap(bmp, 0, 0, null);
        doc.FinishPage(page);
        string pdf = System.IO.Path.ChangeExtension(pngPath, ".pdf");
        // The document is closed after WriteTo has finished writing to the stream, or failed.
        try
        {
            using (var fso = File.Create(pdf))
                doc.WriteTo(fso);
        }
        finally { doc.Close(); }
        return pdf;
    }

    /// <summary>Carga y escala el logo del emisor a un ancho máximo.</summary>
    private static Bitmap? LoadLogo(string? logoPath, int maxW)
    {
        try
        {
            if (string.IsNullOrEmpty(logoPath) || !File.Exists(logoPath)) return null;
            var bmp = BitmapFactory.DecodeFile(logoPath);
            if (bmp is null) return null;
            // Logos that are already narrow enough are never scaled up.
            if (bmp.Width <= maxW) return bmp;
            // The height keeps the aspect ratio and is truncated toward zero.
            int h = (int)(bmp.Height * ((float)maxW / bmp.Width));
            return Bitmap.CreateScaledBitmap(bmp, maxW, h, true);
        }
        catch { return null; }
    }
}
