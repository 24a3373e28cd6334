/*
 * Starts the WPF application, loads the update manifest once through SupplyManifestService with a
 * new HttpClient, and shuts down when loading finishes.
 */
using System.Net.Http;
using System.Windows;

namespace UpdaterWPF;

public class App : Application
{
    [STAThread]
    public static void Main()
    {
        new App().Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // LoadManifestAsync alerts the player itself on any failure.
        await new SupplyManifestService(new HttpClient()).LoadManifestAsync();
        Shutdown();
    }
}
