using System.Windows;
using ElvaVik.Core;

namespace ElvaVik;

/// <summary>
/// Point d'entrée de l'application : instance unique (2e lancement → réveille la première) ;
/// au démarrage, gère la désinstallation et l'installation, applique Light/Dark et montre
/// la télécommande.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // --uninstall : par un lien Windows (Paramètres) ou à la main → confirmation comprise.
        if (e.Args.Contains("--uninstall"))
        {
            var question = MessageBox.Show(Strings.T("uninstall.confirm"), "Dratator",
                MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (question == MessageBoxResult.OK)
            {
                Installer.Uninstall();
                MessageBox.Show(Strings.T("uninstall.done"), "Dratator",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Cancel and OK both end here, so an uninstall launch never opens the remote window.
            Shutdown();
            return;
        }

        // Lancement hors du dossier d'installation (téléchargement direct de l'exe) → l'app
        // s'installe et relance la copie installée.
        if (!e.Args.Contains("--no-install")) try
        {
            // True means the installed copy was just started with these arguments, so this copy
            // must quit.
            if (Installer.InstallIfNeeded(e.Args)) { Shutdown(); return; }
        }
        catch (Exception error)
        {
            // Une installation partielle ne doit pas bloquer l'usage : on avertit et on continue
            MessageBox.Show(Strings.T("install.failed", ("error", error.Message)), "Dratator",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Une seule instance : la première est réveillée, rien d'autre à faire.
        if (!SingleInstance.Acquire())
        {
            // Only the already running instance is woken; this launch's arguments are not passed
            // on.
            SingleInstance.SignalShow();
            Shutdown();
            return;
        }

        Theme.Apply();
        Theme.Follow();

        // The value after "--server" is taken; with no such flag, or nothing after it, server is
        // null.
        var server = e.Args.SkipWhile(a => a != "--server").Skip(1).FirstOrDefault();
        var window = new MainWindow(server, e.Args.Contains("--background"));

        // D'autres instances arriveront plus tard : elles montrent ou ferment cette fenêtre
        SingleInstance.Listen(
            () => Dispatcher.Invoke(window.ShowFromOutside),
            () => Dispatcher.Invoke(window.Quit));

        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Released on every exit, including the shutdowns above, so the next launch can take the
        // instance.
        SingleInstance.Release();
        base.OnExit(e);
    }
}
