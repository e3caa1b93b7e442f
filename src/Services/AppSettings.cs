using System.IO;
using System.Text.Json;

namespace ZalleNix.Services;

/// <summary>Konfiguracja klienta z appsettings.json. Publishable key i URL-e są publiczne –
/// klucz SECRET jest odrzucany.</summary>
public sealed record AppSettings(string SupabaseUrl, string SupabasePublishableKey, string Environment, string UpdateUrl)
{
    /// <summary>
    /// Missing or unreadable appsettings.json, or invalid JSON, throws here; the caller decides how
    /// to report it.
    /// </summary>
    public static AppSettings Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        // An absent key and a JSON null both become an empty string, so the checks below treat
        // them as "not set".
        string Get(string name) => root.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

        // The trailing slash is trimmed so callers can append paths without producing a double
        // slash.
        string url = Get("SupabaseUrl").TrimEnd('/');
        if (!url.StartsWith("https://", StringComparison.Ordinal))
            throw new InvalidOperationException("SupabaseUrl musi zaczynać się od https://");
        string key = Get("SupabasePublishableKey").Trim();
        if (key.Length == 0 || key == "UZUPELNIJ")
            throw new InvalidOperationException("Uzupełnij SupabasePublishableKey w appsettings.json.");
        // A secret key must never ship with the client, so it is rejected even though it is
        // otherwise well formed.
        if (key.StartsWith("sb_secret_", StringComparison.Ordinal))
            throw new InvalidOperationException("W appsettings.json jest klucz SECRET – wpisz klucz publishable.");
        // An empty UpdateUrl is allowed and means updates are off; only a non-empty value must use
        // https.
        string update = Get("UpdateUrl").Trim().TrimEnd('/');
        if (update.Length > 0 && !update.StartsWith("https://", StringComparison.Ordinal))
            throw new InvalidOperationException("UpdateUrl musi zaczynać się od https://");
        return new AppSettings(url, key, Get("Environment"), update);
    }
}
