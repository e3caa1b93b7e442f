/*
 * Unit tests for parsing typed amounts into grosze, looking up user-facing messages by server
 * code, validating settings in AppSettings.Load, and the display texts of Operation. The settings
 * test overwrites the shared appsettings.json and restores it afterwards, which is why parallel
 * test runs are disabled above.
 */
using ZalleNix.Services;

// AppSettings.Load czyta jeden plik obok testów, a testy API go używają: testy idą po kolei.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleNix.Tests;

public sealed class RulesTests
{
    /// <summary>
    /// Comma decimals, inner spaces and a "zł" suffix are accepted, so " 1 250 zł" becomes 125000
    /// grosze; zero, negative, over-limit and "12.345" must give null.
    /// </summary>
    [Theory]
    [InlineData("85,50", 8550)]
    [InlineData(" 1 250 zł", 125000)]
    [InlineData("12.345", null)]
    [InlineData("-5", null)]
    [InlineData("0", null)]
    [InlineData("1000000.01", null)]
    public void ParseAmountGr(string text, int? grosze) => Assert.Equal(grosze, Messages.ParseAmountGr(text));

    [Fact]
    public void MessagesFallBackToServerError()
    {
        Assert.Equal("Nieprawidłowy e-mail lub hasło.", Messages.For("invalid_credentials"));
        // An unknown code must map to the same text as server_error.
        Assert.Equal(Messages.For("server_error"), Messages.For("nowy_kod_serwera"));
    }

    /// <summary>
    /// Each row gives a fragment expected in the exception message; null means Load must succeed,
    /// with the trailing slash trimmed from the URL.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:5443", "sb_publishable_x", "", "https://")]
    [InlineData("https://localhost:5443", "UZUPELNIJ", "", "Uzupełnij")]
    [InlineData("https://localhost:5443", " ", "", "Uzupełnij")]
    [InlineData("https://localhost:5443", "sb_secret_x", "", "SECRET")]
    [InlineData("https://localhost:5443", "sb_publishable_x", "http://aktualizacje", "UpdateUrl")]
    [InlineData("https://localhost:5443/", "sb_publishable_x", "", null)]
    public void AppSettingsLoad(string url, string key, string update, string? error)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // Kept so the finally block restores the file even when an assertion fails.
        var original = File.ReadAllText(path);
        try
        {
            // With $$, single braces stay literal JSON and double braces interpolate.
            File.WriteAllText(path, $$"""{"SupabaseUrl":"{{url}}","SupabasePublishableKey":"{{key}}","Environment":"TEST","UpdateUrl":"{{update}}"}""");
            if (error == null)
                Assert.Equal(new AppSettings("https://localhost:5443", key, "TEST", ""), AppSettings.Load());
            else
                Assert.Contains(error, Assert.Throws<InvalidOperationException>(AppSettings.Load).Message);
        }
        finally { File.WriteAllText(path, original); }
    }

    [Fact]
    public void OperationTexts()
    {
        // Reversed appends "(cofnięte)", and a member without a first name shows only the card
        // number.
        var refund = new Operation { Type = "refund", Note = "X", Reversed = true, Points = -5, Member = new Member { CardNo = "10000001" } };
        Assert.Equal("Zwrot – X (cofnięte)", refund.Description);
        Assert.Equal("10000001", refund.Customer);
        Assert.Equal("-5", refund.PointsText);
        // An unknown type is shown as is; zero points get no sign, positive points get "+".
        var other = new Operation { Type = "inny", Note = "", Points = 0, Member = new Member { FirstName = "Anna", CardNo = "10000001" } };
        Assert.Equal("inny", other.Description);
        Assert.Equal("Anna (10000001)", other.Customer);
        Assert.Equal("0", other.PointsText);
        Assert.Equal("+7", new Operation { Points = 7, Note = "" }.PointsText);
    }
}
