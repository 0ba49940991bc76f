using Melsanex.X2.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Velopack;

namespace Melsanex.X2.Windows;

/// <summary>
/// The start. There is no App.xaml (the UI is built in code), so App hands out the WinUI
/// controls' XAML types itself and adds their resources when it launches.
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    private readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider _types = new();

    /// <summary>The one window, once it exists.</summary>
    public static MainWindow? Window { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack runs first: an install, update or uninstall hook ends the process here.
        VelopackApp.Build().Run();
        // The page's own data lives with X2's, where StorageUse counts it as the cache.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", Path.Combine(LocalStore.Root, "WebView2"));
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Window = new MainWindow();
        Window.Activate();
        Window.Start();
        Updater.StartChecking();
    }

    public IXamlType GetXamlType(Type type) => _types.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _types.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _types.GetXmlnsDefinitions();
}
