/*
 * Android entry point for the MAUI app. MainActivity is the launcher activity, and MainApplication
 * builds the app through MauiProgram, which registers App and two font aliases.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace BoletaApp;

/// <summary>
/// Declaring these ConfigChanges keeps Android from recreating the activity on rotation, resize,
/// density or UI mode changes.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges =
    ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout |
    ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity { }

[Application]
public class MainApplication : MauiApplication
{
    /// <summary>
    /// The Android runtime needs this handle constructor to create the managed application object.
    /// </summary>
    public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership)
    {
    }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}

public static class MauiProgram
{
    public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
    {
        var b = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
        b.UseMauiApp<App>().ConfigureFonts(f =>
        {
            // XAML refers to these fonts through the alias in the second argument.
            f.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            f.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
        });
        return b.Build();
    }
}

public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant { }
