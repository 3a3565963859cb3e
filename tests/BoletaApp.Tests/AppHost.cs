using Android.Runtime;
using BoletaApp.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoletaApp.Tests;

/// <summary>
/// Starts the app as the Android host does (MainApplication + OnCreate, then the launcher activity)
/// over a fresh data folder.
/// </summary>
public sealed class AppHost : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("boleta").FullName;
    public TabbedPage Tabs { get; }
    public BoletaService Svc => BoletaService.Instance;
    private readonly TextReader _entrada = Console.In;
    private readonly TextWriter _consola = Console.Out;

    public AppHost()
    {
        Environment.SetEnvironmentVariable("BOLETA_DATA_DIR", Dir);
        Responder();
        new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
        var activity = new MainActivity();
        activity.OnCreate(null);
        Tabs = (TabbedPage)((Window)activity.Window!).Page!;
        Svc.Load();
    }

    public T Page<T>() where T : Page => Tabs.Children.Select(t => ((NavigationPage)t).RootPage).OfType<T>().Single();

    /// <summary>Shows the page again, as a return to its tab does.</summary>
    public static void Show(Page page)
    {
        page.SendDisappearing();
        page.SendAppearing();
    }

    /// <summary>
    /// Answers the host's file picks and dialogs with these lines, in order (no more lines: cancel),
    /// and returns what the host writes on the console.
    /// </summary>
    public StringWriter Responder(params string[] lines)
    {
        Console.SetIn(new StringReader(string.Join("\n", lines)));
        var salida = new StringWriter();
        Console.SetOut(salida);
        return salida;
    }

    /// <summary>The control that shows this text or placeholder, searched through the page's tree.</summary>
    public static T Find<T>(Element root, string text) where T : Element
        => All<T>(root).First(e => e switch
        {
            Entry x => x.Placeholder == text,
            Button x => x.Text == text,
            Label x => x.Text == text,
            _ => true,
        });

    public static IEnumerable<T> All<T>(Element root) where T : Element
    {
        if (root is T t) yield return t;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var found in All<T>(child)) yield return found;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BOLETA_DATA_DIR", null);
        Console.SetOut(_consola);
        Console.SetIn(_entrada);
        Directory.Delete(Dir, true);
    }
}
