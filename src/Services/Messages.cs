using System.Globalization;

namespace ZalleNix.Services;

/// <summary>Mapa kodów błędów Edge Functions → komunikaty po polsku.</summary>
public static class Messages
{
    private static readonly Dictionary<string, string> Map = new()
    {
        ["network"] = "Brak połączenia z internetem. Spróbuj ponownie.",
        ["unauthorized"] = "Sesja wygasła. Zaloguj się ponownie.",
        ["invalid_credentials"] = "Nieprawidłowy e-mail lub hasło.",
        ["staff_inactive"] = "To konto pracownika jest nieaktywne.",
        ["too_many_attempts"] = "Za dużo nieudanych prób. Odczekaj kilka minut.",
        ["scan_invalid"] = "To nie jest karta Alberel Club. Zeskanuj kod QR z aplikacji.",
        ["member_not_found"] = "Nie znaleziono klienta.",
        ["code_expired"] = "Kod nieaktualny – poproś klienta o odświeżenie karty w aplikacji.",
        ["code_used"] = "Ten kod był już użyty – poczekaj na nowy kod w aplikacji klienta.",
        ["identification_expired"] = "Minęło zbyt dużo czasu – zeskanuj kartę klienta ponownie.",
        ["receipt_no_invalid"] = "Wpisz numer paragonu.",
        ["amount_invalid"] = "Wpisz poprawną kwotę.",
        ["receipt_not_today"] = "Punkty można naliczyć tylko w dniu zakupu.",
        ["receipt_reward_used"] = "Na tym paragonie wykorzystano nagrodę – bez punktów.",
        ["receipt_already_awarded"] = "Ten paragon był już rozliczony.",
        ["manager_required"] = "Wymagany PIN kierownika.",
        ["receipt_not_found"] = "Nie znaleziono rozliczonego paragonu o tym numerze i dacie.",
        ["amount_exceeds_receipt"] = "Kwota zwrotu jest większa niż kwota paragonu.",
        ["operation_not_found"] = "Nie znaleziono operacji.",
        ["already_reversed"] = "Ta operacja została już cofnięta.",
        ["not_reversible"] = "Tej operacji nie można cofnąć przy kasie.",
        ["insufficient_points"] = "Klient ma za mało dostępnych punktów na tę nagrodę.",
        ["reward_unavailable"] = "Ta nagroda jest już niedostępna.",
        ["reward_wrong_channel"] = "Tej nagrody nie można wymienić w sklepie stacjonarnym.",
        ["below_minimum"] = "Kwota zakupów jest niższa niż minimum tej nagrody.",
        ["reservation_not_found"] = "Nie znaleziono rezerwacji nagrody.",
        ["reservation_expired"] = "Rezerwacja wygasła (10 min) – punkty wrócą do klienta. Wybierz nagrodę ponownie.",
        ["server_error"] = "Błąd serwera. Spróbuj ponownie.",
    };

    /// <summary>
    /// Unknown codes fall back to the generic server message, so new server codes never surface raw
    /// to the cashier.
    /// </summary>
    public static string For(string code) => Map.TryGetValue(code, out var m) ? m : Map["server_error"];

    /// <summary>„85,50" / „85.50" / „85" → grosze; null gdy nieprawidłowe lub > 1 000 000 zł.</summary>
    public static int? ParseAmountGr(string text)
    {
        // Accepts both decimal separators and an optional "zł" suffix; inner spaces go too, so "1
        // 250,00" becomes 1250.00.
        var t = text.Trim().Replace(" ", "").Replace("zł", "", StringComparison.OrdinalIgnoreCase).Replace(',', '.');
        // Without AllowLeadingSign or thousands separators, negatives and strings like "1.250.00"
        // are rejected.
        if (!decimal.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var zl)) return null;
        // More than two decimals are refused rather than rounded, e.g. "12.345" gives null while
        // "12.30" passes.
        if (zl <= 0 || zl > 1_000_000 || decimal.Round(zl, 2) != zl) return null;
        // The cast cannot overflow: at most 1 000 000 zł gives 100 000 000 grosze. Example: 85.50
        // gives 8550.
        return (int)(zl * 100);
    }
}
