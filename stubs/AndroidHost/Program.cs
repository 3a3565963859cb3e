// Stand-in for the Android OS that starts BoletaApp: it creates the [Application] class through its
// (IntPtr, JniHandleOwnership) constructor and calls OnCreate, creates the MainLauncher activity,
// which opens the app's window, then shows each tab (Appearing) and prints its screen as text.
using System.Reflection;
using Android.App;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

// Starts the app as Android would, except that the [Application] and MainLauncher classes are
// found by reflection and get a zero handle. It then shows each tab in turn and prints its
// controls as indented text.
var assembly = typeof(BoletaApp.App).Assembly;
var appType = assembly.GetTypes().Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
var application = (MauiApplication)Activator.CreateInstance(appType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
application.OnCreate();

var activityType = assembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
var activity = (MauiAppCompatActivity)Activator.CreateInstance(activityType)!;
activity.OnCreate(null);

var tabs = (TabbedPage)((Window)activity.Window!).Page!;
foreach (var tab in tabs.Children)
{
    var page = tab is NavigationPage nav ? nav.RootPage : tab;
    tabs.CurrentPage = tab;
    page.SendAppearing();
    Console.WriteLine($"===== {tab.Title}: {page.Title} =====");
    Print(page, 0);
    Console.WriteLine();
    page.SendDisappearing();
}

static void Print(Element element, int depth)
{
    if (element is VisualElement { IsVisible: false }) return;
    var pad = new string(' ', depth * 2);
    switch (element)
    {
        case Label l when !string.IsNullOrEmpty(l.Text): Console.WriteLine(pad + l.Text); break;
        case Entry e: Console.WriteLine($"{pad}[{(string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.IsPassword ? new string('•', e.Text.Length) : e.Text)}]"); break;
        case Button b: Console.WriteLine($"{pad}< {b.Text} >"); break;
        case Switch s: Console.WriteLine($"{pad}({(s.IsToggled ? "ON" : "OFF")})"); break;
        case Picker p: Console.WriteLine($"{pad}{p.Title}: {p.SelectedItem}"); break;
        case ItemsView list:
            var items = list.ItemsSource?.Cast<object>().ToList() ?? new();
            if (items.Count == 0) Console.WriteLine(pad + list.EmptyView);
            foreach (var item in items)
            {
                var row = (View)list.ItemTemplate.CreateContent();
                row.BindingContext = item;
                Print(row, depth + 1);
            }
            return;
    }
    foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        Print(child, depth + 1);
}
