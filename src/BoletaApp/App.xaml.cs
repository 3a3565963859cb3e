/*
 * Builds the app's single window: a tab page whose three tabs each wrap one screen in its own
 * NavigationPage, so pages pushed in one tab leave the other tabs' stacks alone.
 */
namespace BoletaApp;

public partial class App : Application
{
    public App() => InitializeComponent();

    /// <summary>The window shows the three screens as tabs.</summary>
    protected override Window CreateWindow(IActivationState? activationState) => new(new TabbedPage
    {
        Children =
        {
            new NavigationPage(new EmitirPage()) { Title = "Emitir" },
            new NavigationPage(new HistorialPage()) { Title = "Historial" },
            new NavigationPage(new ConfigPage()) { Title = "Config" },
        }
    });
}
