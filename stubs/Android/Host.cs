// Stand-in for the parts of MAUI Essentials and MAUI's handlers that the Android platform provides:
// the app data folder (from BOLETA_DATA_DIR), sharing (a copy into share/ under that folder), the
// system file picker and the dialogs (both written on the console and answered on standard input),
// an inline dispatcher, and a handler that draws nothing. MAUI's own setters for these are
// internal, so they are reached by reflection.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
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
        SetInternal(typeof(FilePicker), "SetDefault", new HostFilePicker());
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

    /// <summary>The picker asks for the chosen file's path; an empty line or the end of input cancels.</summary>
    private sealed class HostFilePicker : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            Console.WriteLine($"[archivo] {options?.PickerTitle}");
            var path = Console.ReadLine();
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileResult(path));
        }

        public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => throw new NotSupportedException();
    }

    /// <summary>A dialog: the line equal to the accept button's text taps it; any other line, or none, taps cancel.</summary>
    private static Task<bool> Alert(Page page, AlertArguments args)
    {
        Console.WriteLine($"[diálogo] {args.Title}: {args.Message} [{string.Join(" / ", new[] { args.Accept, args.Cancel }.Where(b => b != null))}]");
        return Task.FromResult(Console.ReadLine() == args.Accept);
    }

    /// <summary>The handler of the window and its pages: no platform view; its context holds the dialogs.</summary>
    internal sealed class Handler : IViewHandler
    {
        private static readonly IMauiContext Context = new MauiContext(new ServiceCollection()
            .AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => Alert)
            .BuildServiceProvider());

        public IMauiContext? MauiContext => Context;
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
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
