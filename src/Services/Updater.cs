using System.Reflection;
using Velopack;
using Velopack.Exceptions;

namespace ZalleNix.Services;

/// <summary>Aktualizacje (Velopack).
/// Gdy instalacja nie jest Velopackiem (build deweloperski) – wszystko jest bezczynne.</summary>
public sealed class Updater
{
    private readonly UpdateManager? _mgr;
    private UpdateInfo? _pending;

    public Updater(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            var mgr = new UpdateManager(url);
            // Outside a Velopack install _mgr stays null, which makes every other member do
            // nothing.
            if (mgr.IsInstalled) _mgr = mgr; // konstruktor nie rzuca NotInstalled – sprawdzamy jawnie
        }
        catch (Exception)
        {
            _mgr = null;
        }
    }

    /// <summary>Bieżąca wersja (bez metadanych +sha z builda informacyjnego).</summary>
    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "?";

    public string? PendingVersion => _pending?.TargetFullRelease.Version.ToString();

    /// <summary>Sprawdza wydanie i pobiera je.
    /// Zwraca wersję gotową do instalacji lub null.</summary>
    public async Task<string?> CheckAndDownloadAsync()
    {
        if (_mgr == null) return null;
        try
        {
            var info = await _mgr.CheckForUpdatesAsync();
            // No newer release keeps any update already downloaded earlier in this session.
            if (info == null) return PendingVersion;
            await _mgr.DownloadUpdatesAsync(info);
            // Set only after the download finishes, so ApplyAndRestart never sees a
            // half-downloaded release.
            _pending = info;
            return PendingVersion;
        }
        catch (NotInstalledException)
        {
            return null;
        }
        catch (Exception)
        {
            // Network and other failures keep the earlier pending version instead of discarding
            // it.
            return PendingVersion;
        }
    }

    /// <summary>Instaluje pobrane wydanie i uruchamia kasę ponownie.</summary>
    public void ApplyAndRestart()
    {
        // Does nothing until a download has completed.
        if (_mgr != null && _pending != null) _mgr.ApplyUpdatesAndRestart(_pending);
    }
}
