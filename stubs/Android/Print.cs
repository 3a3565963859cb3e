// Stand-in for AndroidX.Print.PrintHelper and for MAUI's Platform.CurrentActivity on Android.
// The stand-in printer has no device: it writes each job as print/<job name>.png under the app
// data folder and says so on the console.
using Android.Graphics;

namespace AndroidX.Print
{
    public class PrintHelper
    {
        public const int ScaleModeFill = 2;
        public const int ScaleModeFit = 1;

        public PrintHelper(Android.Content.Context? context) { }

        public int ScaleMode { get; set; } = ScaleModeFill;

        public void PrintBitmap(string jobName, Bitmap bitmap)
        {
            var path = System.IO.Path.Combine(Microsoft.Maui.Host.DataDir, "print", jobName + ".png");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            using (var file = File.Create(path))
                bitmap.Compress(Bitmap.CompressFormat.Png!, 100, file);
            Console.WriteLine($"[impresora] {jobName}: {bitmap.Width}x{bitmap.Height} px -> {path}");
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatformExtensions
    {
        extension(Platform)
        {
            /// <summary>The activity in the foreground.</summary>
            public static Android.App.Activity? CurrentActivity => Android.App.Activity.Current;
        }
    }
}
