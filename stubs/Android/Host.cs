// Stand-in for the parts of MAUI Essentials that the Android platform provides: the app data
// folder (from BOLETA_DATA_DIR), sharing (a copy into share/ under that folder) and an inline
// dispatcher. MAUI's own setters for these are internal, so they are reached by reflection.
using System.Reflection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui;

internal static class Host
{
    public static string DataDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("BOLETA_DATA_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BoletaApp");
            return dir;
        }
    }

    public static void Setup()
    {
        SetInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem());
        SetInternal(typeof(Share), "SetDefault", new HostShare());
        DispatcherProvider.SetCurrent(new InlineDispatcher());
    }

    private static void SetInternal(Type type, string method, object value)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
               .Invoke(null, new[] { value });

    private sealed class HostFileSystem : IFileSystem
    {
        public string CacheDirectory => Path.Combine(DataDir, "cache");
        public string AppDataDirectory => DataDir;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(filename));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(filename));
    }

    private sealed class HostShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request) => throw new NotSupportedException();

        public Task RequestAsync(ShareFileRequest request) => Copy(request.Title, request.File.FullPath);

        public Task RequestAsync(ShareMultipleFilesRequest request) => throw new NotSupportedException();

        private static Task Copy(string? title, string path)
        {
            var dest = Path.Combine(DataDir, "share", Path.GetFileName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(path, dest, true);
            Console.WriteLine($"[compartir] {title}: {dest}");
            return Task.CompletedTask;
        }
    }

    private sealed class InlineDispatcher : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
        public IDispatcher GetForCurrentThread() => this;
    }
}
