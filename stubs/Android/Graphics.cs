// Stand-in for Android.Graphics and Android.Graphics.Pdf (Mono.Android), drawing for real through
// SkiaSharp: bitmaps are SKBitmaps, text uses the machine's fonts, PDFs are written by SKDocument.
using SkiaSharp;

namespace Android.Graphics
{
    public readonly struct Color
    {
        internal SKColor Sk { get; }
        private Color(SKColor sk) => Sk = sk;

        public static Color Black => new(SKColors.Black);
        public static Color White => new(SKColors.White);
        public static Color Argb(int alpha, int red, int green, int blue) => new(new SKColor((byte)red, (byte)green, (byte)blue, (byte)alpha));
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public class Typeface
    {
        internal SKTypeface Sk { get; }
        private Typeface(SKTypeface sk) => Sk = sk;

        public static Typeface Default { get; } = new(SKTypeface.Default);

        public static Typeface Create(Typeface? family, TypefaceStyle style)
        {
            var weight = style is TypefaceStyle.Bold or TypefaceStyle.BoldItalic ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
            var slant = style is TypefaceStyle.Italic or TypefaceStyle.BoldItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            return new(SKTypeface.FromFamilyName((family ?? Default).Sk.FamilyName, weight, SKFontStyleWidth.Normal, slant));
        }
    }

    public class Paint
    {
        internal SKFont Font { get; } = new(SKTypeface.Default);
        internal SKPaint Sk { get; } = new();

        public Color Color { get; set; } = Color.Black;
        public float TextSize { get => Font.Size; set => Font.Size = value; }
        public bool AntiAlias { get => Sk.IsAntialias; set => Sk.IsAntialias = value; }
        public bool FakeBoldText { get => Font.Embolden; set => Font.Embolden = value; }

        public void SetTypeface(Typeface typeface) => Font.Typeface = typeface.Sk;

        public float MeasureText(string text) => Font.MeasureText(text);

        internal SKPaint ToSk()
        {
            Sk.Color = Color.Sk;
            return Sk;
        }
    }

    public class Bitmap
    {
        internal SKBitmap Sk { get; }
        internal Bitmap(SKBitmap sk) => Sk = sk;

        public int Width => Sk.Width;
        public int Height => Sk.Height;

        public class Config
        {
            public static Config? Argb8888 { get; } = new();
        }

        public class CompressFormat
        {
            internal SKEncodedImageFormat Sk { get; }
            private CompressFormat(SKEncodedImageFormat sk) => Sk = sk;
            public static CompressFormat? Png { get; } = new(SKEncodedImageFormat.Png);
        }

        /// <summary>
        /// The config argument is ignored here and every bitmap is 32-bit premultiplied BGRA,
        /// whereas Android creates the pixel format the config names.
        /// </summary>
        public static Bitmap? CreateBitmap(int width, int height, Config config)
            => new(new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
            => new(src.Sk.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKSamplingOptions.Default : new SKSamplingOptions(SKFilterMode.Nearest)));

        /// <summary>Writes ARGB pixels (one int each, as Android packs them) into the bitmap.</summary>
        public void SetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            for (int row = 0; row < height; row++)
                for (int col = 0; col < width; col++)
                    Sk.SetPixel(x + col, y + row, (uint)pixels[offset + row * stride + col]);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
            => Sk.Encode(stream, format.Sk, quality);
    }

    public static class BitmapFactory
    {
        public static Bitmap? DecodeFile(string pathName)
        {
            var sk = SKBitmap.Decode(pathName);
            return sk is null ? null : new Bitmap(sk);
        }
    }

    public class Canvas
    {
        private readonly SKCanvas _sk;

        public Canvas(Bitmap bitmap) => _sk = new SKCanvas(bitmap.Sk);
        internal Canvas(SKCanvas sk) => _sk = sk;

        public void DrawColor(Color color) => _sk.Clear(color.Sk);

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint? paint)
            => _sk.DrawBitmap(bitmap.Sk, left, top, paint?.ToSk());

        public void DrawText(string text, float x, float y, Paint paint)
            => _sk.DrawText(text, x, y, paint.Font, paint.ToSk());
    }
}

namespace Android.Graphics.Pdf
{
    /// <summary>A PDF built page by page; each page's drawing is recorded and written out by WriteTo.</summary>
    public class PdfDocument
    {
        private readonly List<(PageInfo Info, SKPicture Picture)> _pages = new();

        public class PageInfo
        {
            internal int Width { get; init; }
            internal int Height { get; init; }

            /// <summary>
            /// The page number is accepted but dropped, unlike Android, which keeps it in the
            /// PageInfo; pages here are written in the order FinishPage receives them.
            /// </summary>
            public class Builder(int pageWidth, int pageHeight, int pageNumber)
            {
                public PageInfo Create() => new() { Width = pageWidth, Height = pageHeight };
            }
        }

        public class Page
        {
            internal PageInfo Info { get; }
            internal SKPictureRecorder Recorder { get; } = new();
            public Canvas Canvas { get; }

            internal Page(PageInfo info)
            {
                Info = info;
                Canvas = new Canvas(Recorder.BeginRecording(new SKRect(0, 0, info.Width, info.Height)));
            }
        }

        /// <summary>
        /// A page can be started here while another is still open; Android's StartPage throws when
        /// the current page has not been finished.
        /// </summary>
        public Page StartPage(PageInfo pageInfo) => new(pageInfo);

        public void FinishPage(Page page) => _pages.Add((page.Info, page.Recorder.EndRecording()));

        public void WriteTo(Stream output)
        {
            using var doc = SKDocument.CreatePdf(output);
            foreach (var (info, picture) in _pages)
            {
                doc.BeginPage(info.Width, info.Height).DrawPicture(picture);
                doc.EndPage();
            }
            doc.Close();
        }

        public void Close() => _pages.Clear();
    }
}
