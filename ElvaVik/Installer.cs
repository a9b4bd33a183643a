using System.Diagnostics;
using System.IO;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;

namespace ElvaVik;

/// <summary>
/// Installation interne à l'application (façon Discord) : au premier démarrage depuis un
/// téléchargement, l'app se copie sous %LocalAppData%\Programs\Dratator, ajoute son menu
/// démarrer + Applications installées, lance l'exemplaire installé et se ferme. Aux
/// démarrages suivants depuis l'installation, elle met à jour ses entrées et supprime
/// les versions obsolètes.
/// Les paramètres vivent hors de l'installation (%AppData%\Dratator).
/// </summary>
public static class Installer
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElvaVik";
    private const string RunValue = "Dratator";
    private const string ExeName = "ElvaVik.exe";

    /// <summary>Indicateur posé par le raccourci et le démarrage automatique : l'exécutable est installé.</summary>
    public const string InstalledFlag = "--installed";

    public static string InstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", RunValue);

    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunValue);

    private static string StartMenuShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dratator.lnk");

    public static string? InstalledExe
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            // DisplayIcon doubles as the installed exe path; a missing file counts as not
            // installed.
            return key?.GetValue("DisplayIcon") is string exe && File.Exists(exe) ? exe : null;
        }
    }

    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private static string CurrentExe => Environment.ProcessPath ?? ExeName;

    /// <summary>Vrai si l'app tourne depuis son dossier d'installation.</summary>
    public static bool RunningInstalled(string[] args) =>
        args.Contains(InstalledFlag) || IsInside(CurrentExe, InstallRoot);

    /// <summary>
    /// Copie l'exécutable dans un dossier app-&lt;empreinte&gt; sous le dossier d'installation,
    /// ferme les autres instances, enregistre l'installation et lance la copie installée.
    /// Renvoie true : la copie courante doit se fermer.
    /// </summary>
    public static bool InstallIfNeeded(string[] args)
    {
        if (RunningInstalled(args))
        {
            // Déjà installé : on s'assure que les entrées pointent bien vers ce chemin
            Register(CurrentExe, firstInstall: false);
            CleanOldVersions(CurrentExe);
            return false;
        }

        // Read before Register writes DisplayIcon, so it reflects whether an earlier install
        // existed.
        bool firstInstall = InstalledExe is null;
        // The folder name carries the first 10 hex digits of the SHA-256, so a different build
        // lands in a new app-* folder instead of overwriting a running exe.
        string target = Path.Combine(InstallRoot, "app-" + Fingerprint(CurrentExe), ExeName);
        // An existing target of the same length is reused; only a missing or differently sized
        // file is copied again.
        if (!File.Exists(target) || new FileInfo(target).Length != new FileInfo(CurrentExe).Length)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Copy to .tmp then move, so target is never seen half-written.
            string temp = target + ".tmp";
            File.Copy(CurrentExe, temp, true);
            File.Move(temp, target, true);
        }

        // Other instances are stopped before Register rewrites the Run and uninstall entries.
        StopOtherInstances();
        Register(target, firstInstall);
        // --background is dropped so the installed copy shows its window; --installed lets it skip
        // the folder test.
        Process.Start(new ProcessStartInfo(target, args.Where(a => a != "--background").Append(InstalledFlag))
        { UseShellExecute = false });
        return true;
    }

    private static string Fingerprint(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream))[..10];
    }

    private static bool IsInside(string path, string folder)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator stops a sibling such as "Dratator2" from matching the root.
        var dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ferme les autres instances avant de remplacer leur exécutable.</summary>
    private static void StopOtherInstances()
    {
        SingleInstance.AskToQuit(); // une instance sur le nouveau canal se ferme d'elle-même
        foreach (var other in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        {
            using (other)
            {
                if (other.Id == Environment.ProcessId) continue;
                // Waits 5 s for a voluntary exit after AskToQuit, then kills and waits at most 3 s
                // more; a process already gone or not accessible is skipped.
                try { if (!other.WaitForExit(5000)) { other.Kill(); other.WaitForExit(3000); } }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
    }

    /// <summary>Supprime les versions déjà mises à jour : anciens dossiers app-* et exe volatils.</summary>
    private static void CleanOldVersions(string current)
    {
        // Computed before the existence check so a bad path fails here, even with no install root.
        var currentDir = Path.GetDirectoryName(Path.GetFullPath(current))!;
        if (!Directory.Exists(InstallRoot)) return;

        foreach (var dir in Directory.EnumerateDirectories(InstallRoot, "app-*"))
            if (!string.Equals(Path.GetFullPath(dir), currentDir, StringComparison.OrdinalIgnoreCase))
                TryDelete(() => Directory.Delete(dir, true));

        // Matches leftover ElvaVik.exe.tmp files at the root as well as the exe itself.
        foreach (var file in Directory.EnumerateFiles(InstallRoot, ExeName + "*"))
            TryDelete(() => File.Delete(file));
    }

    private static void Register(string exe, bool firstInstall)
    {
        CreateShortcut(StartMenuShortcut, exe);

        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", RunValue);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", RunValue);
            key.SetValue("DisplayIcon", exe);
            key.SetValue("InstallLocation", InstallRoot);
            key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            key.SetValue("URLInfoAbout", "https://dratator.example");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in KB, e.g. a 2 097 152-byte exe gives 2048.
            key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
        }

        // Démarrage avec Windows activé par défaut à la première installation, conservé ensuite
        if (firstInstall || AutostartEnabled) WriteAutostart(exe);
    }

    public static bool AutostartEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) is string;
        }
    }

    public static void SetAutostart(bool enabled)
    {
        // Falls back to the running exe when no install entry points at an existing file.
        if (enabled) WriteAutostart(InstalledExe ?? CurrentExe);
        else
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // Missing value is not an error, so disabling twice is harmless.
            key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    private static void WriteAutostart(string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(RunValue, $"\"{exe}\" --background --installed");
    }

    /// <summary>Supprime l'installation (exécutable résident, raccourcis, entrée Applications installées, données).</summary>
    public static void Uninstall()
    {
        // SetAutostart(false) runs before the uninstall key is deleted, so nothing points back at
        // the exe.
        StopOtherInstances();
        SetAutostart(false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        TryDelete(() => File.Delete(StartMenuShortcut));
        TryDelete(() => Directory.Delete(DataDir, recursive: true));
        try { ToastNotificationManagerCompat.Uninstall(); }
        catch (Exception) { } // COM absent : les notifications restent à désactiver à la main

        // Retire enfin le dossier d'installation, après la fermeture du processus courant
        // cmd waits for this process to end rather than a fixed delay: the exe stays locked for as
        // long as the closing message box is left open.
        if (Directory.Exists(InstallRoot))
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c powershell -NoProfile -Command Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue & rmdir /s /q \"{InstallRoot}\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
    }

    private static void CreateShortcut(string path, string target)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return;
            dynamic shell = Activator.CreateInstance(type)!;
            dynamic shortcut = shell.CreateShortcut(path);
            shortcut.TargetPath = target;
            shortcut.Arguments = InstalledFlag;
            shortcut.WorkingDirectory = Path.GetDirectoryName(target)!;
            shortcut.Description = "Dratator — télécommande";
            shortcut.IconLocation = target + ",0";
            shortcut.Save();
        }
        catch (Exception)
        {
            // Raccourci facultatif : l'application fonctionne sans
        }
    }

    private static void TryDelete(Action delete)
    {
        try { delete(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
