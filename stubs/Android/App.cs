// Stand-in for Android's application model (Mono.Android: Android.App, Android.Content,
// Android.OS, Android.Net, Android.Provider, Android.Runtime) and MAUI's Android host classes, as far
// as the app's files use them. The AndroidHost program plays the OS: it creates the [Application] and
// the MainLauncher activity. The stand-in device runs API level 34 and has granted the app
// "all files access"; an activity started through an intent is only written on the console.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.OS
{
    /// <summary>Saved instance state handed to an activity's OnCreate.</summary>
    public class Bundle { }

    public enum BuildVersionCodes { UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public static class Environment
    {
        /// <summary>Whether the app holds "all files access" (MANAGE_EXTERNAL_STORAGE).</summary>
        public static bool IsExternalStorageManager => true;
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string _text;

        private Uri(string text) => _text = text;

        public static Uri Parse(string text) => new(text);

        public override string ToString() => _text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageAppAllFilesAccessPermission = "android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION";
        public const string ActionManageAllFilesAccessPermission = "android.settings.MANAGE_ALL_FILES_ACCESS_PERMISSION";
    }
}

namespace Android.Content
{
    public class Context
    {
        public string PackageName => GetType().Namespace!.ToLowerInvariant();

        public void StartActivity(Intent intent) => Console.WriteLine($"[android] {intent.Action} {intent.Data}");
    }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public class Intent
    {
        public Intent(string action, Net.Uri? data = null)
        {
            Action = action;
            Data = data;
        }

        public string Action { get; }

        public Net.Uri? Data { get; }

        /// <summary>The stand-in starts no task, so the flags change nothing.</summary>
        public Intent AddFlags(ActivityFlags flags) => this;
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
        SmallestScreenSize = 0x800, Density = 0x1000,
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.LaunchMode LaunchMode { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    public class Activity : Content.Context
    {
        /// <summary>The activity in the foreground, as Platform.CurrentActivity reports it.</summary>
        internal static Activity? Current { get; set; }
    }

    public class Application : Content.Context
    {
        public Application(IntPtr handle, Runtime.JniHandleOwnership ownership) => Context = this;

        /// <summary>The application's context.</summary>
        public static Content.Context Context { get; private set; } = null!;

        public virtual void OnCreate() { }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>Resource ids generated from the app's Android resources (none in this build).</summary>
    public class ResourceConstant { }
}

namespace Microsoft.Maui
{
    /// <summary>MAUI's Android application: builds the MauiApp and resolves the app's Application.</summary>
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership) { }

        public static MauiApplication Current { get; private set; } = null!;

        public IServiceProvider Services { get; private set; } = null!;

        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Host.Setup();
            Current = this;
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    /// <summary>
    /// MAUI's Android activity: on create it opens the application's window. The window, its page and
    /// each tab's page get the host's handler, so that the pages' dialogs reach the host.
    /// </summary>
    public class MauiAppCompatActivity : Android.App.Activity
    {
        public IWindow? Window { get; private set; }

        /// <summary>Called by the host (Android calls the protected one) when the activity starts.</summary>
        public virtual void OnCreate(Android.OS.Bundle? savedInstanceState)
        {
            Current = this;
            var app = MauiApplication.Current;
            var window = (Window)app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
            Window = window;
            window.Handler = new Host.Handler();
            var page = window.Page!;
            page.Handler = new Host.Handler();
            foreach (var tab in (page as TabbedPage)?.Children ?? Enumerable.Empty<Page>())
                ((tab as NavigationPage)?.RootPage ?? tab).Handler = new Host.Handler();
        }
    }
}
