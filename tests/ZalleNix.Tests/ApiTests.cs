/*
 * Runs the cashier client against the stub server, which StubServer starts in process once per
 * test class at the address from AppSettings. Every call therefore goes over real HTTP. Each test
 * logs in on its own ApiClient and mints fresh card codes directly on the Stub object. It checks
 * either the results or, through FailsAsync, the ApiException code. Stub state is shared by all
 * tests in the class, so they use distinct receipt numbers and compare against the summary read at
 * identification rather than fixed balances.
 */
using Microsoft.AspNetCore.Builder;
using SupabaseStub;
using ZalleNix.Services;

namespace ZalleNix.Tests;

/// <summary>Stand-in serwera pod adresem z src/appsettings.json, uruchomiony w procesie testów.</summary>
public sealed class StubServer : IAsyncLifetime
{
    public AppSettings Settings { get; } = AppSettings.Load();
    /// <summary>
    /// A public field rather than a property, because Create fills it through an out argument,
    /// which a property cannot be.
    /// </summary>
    public Stub Stub = null!;
    private WebApplication _app = null!;

    public Task InitializeAsync()
    {
        _app = Stub.Create(["--urls", Settings.SupabaseUrl], out Stub);
        return _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>Jedna praca kasy na test, przez ApiClient tak, jak łączy go MainWindow.</summary>
public sealed class ApiTests(StubServer server) : IClassFixture<StubServer>
{
    private const string Anna = "10000001";
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    private async Task<ApiClient> LoginAsync(string email = "kasa@sklep.test", string password = "kasa1234")
    {
        var api = new ApiClient(server.Settings);
        await api.LoginAsync(email, password);
        return api;
    }

    /// <summary>
    /// A code works only once, so every identification first mints a new one on the stub.
    /// </summary>
    private Task<Identification> ScanAsync(ApiClient api, string cardNo = Anna) => api.IdentifyScanAsync(server.Stub.NewCode(cardNo).Scan);

    private static async Task FailsAsync(string code, Func<Task> call) =>
        Assert.Equal(code, (await Assert.ThrowsAsync<ApiException>(call)).Code);

    [Fact]
    public async Task Login()
    {
        // MeAsync reads the me response as a dictionary keyed by "staff".
        var staff = (await (await LoginAsync()).MeAsync())["staff"];
        Assert.Equal(("Ewa Kasjer", "cashier"), (staff.Name, staff.Role));
        await FailsAsync("invalid_credentials", () => LoginAsync(password: "zle"));
        // The stub grants tokens to inactive staff, so the refusal only shows up at the first
        // function call.
        var inactive = await LoginAsync("byly@sklep.test", "byly1234");
        await FailsAsync("staff_inactive", inactive.MeAsync);
    }

    [Fact]
    public async Task ResumeSession()
    {
        // Login saves the refresh token in SessionStore, so a second client with no token in
        // memory can resume from it.
        await LoginAsync();
        var resumed = new ApiClient(server.Settings);
        Assert.True(await resumed.TryResumeAsync());
        Assert.Equal("Ewa Kasjer", (await resumed.MeAsync())["staff"].Name);
        await resumed.LogoutAsync();
        // After logout no access token is held, so the call goes out without a Bearer header and
        // the stub answers unauthorized.
        await FailsAsync("unauthorized", resumed.MeAsync);
        // Logout cleared the stored refresh token, so a fresh client has nothing to resume.
        Assert.False(await new ApiClient(server.Settings).TryResumeAsync());
    }

    [Fact]
    public async Task IdentifyByScan()
    {
        var api = await LoginAsync();
        var (_, scan) = server.Stub.NewCode(Anna);
        var id = await api.IdentifyScanAsync(scan);
        Assert.Equal(("Anna", Anna), (id.Member.FirstName, id.Member.CardNo));
        await FailsAsync("code_used", () => api.IdentifyScanAsync(scan));
        await FailsAsync("scan_invalid", () => api.IdentifyScanAsync("https://example.com"));
    }

    [Fact]
    public async Task IdentifyByCardAndCode()
    {
        var api = await LoginAsync();
        var id = await api.IdentifyManualAsync("10000002", server.Stub.NewCode("10000002").Code);
        Assert.Equal("Piotr", id.Member.FirstName);
    }

    [Fact]
    public async Task IdentifyByEmail()
    {
        var api = await LoginAsync();
        var id = await api.IdentifyEmailAsync("klient@example.com");
        Assert.Equal(("10000003", null), (id.Member.CardNo, id.Member.FirstName));
        await FailsAsync("member_not_found", () => api.IdentifyEmailAsync("nikt@example.com"));
    }

    [Fact]
    public async Task AwardPoints()
    {
        var api = await LoginAsync();
        var id = await ScanAsync(api);
        var result = await api.AwardAsync(id.IdentificationId, "P-6", Today, 8550, null);
        // 8550 grosze gives 8550 / 100 = 85 points, the remaining 50 dropped. These points wait 14
        // days, so they show up in Pending.
        Assert.Equal(85, result.Points);
        Assert.Equal(id.Summary.Pending + 85, result.Summary!.Pending);
        await FailsAsync("receipt_already_awarded", () => api.AwardAsync(id.IdentificationId, "P-6", Today, 8550, null));
        // 150,000 grosze is above the 100,000 limit that needs a PIN. With the seeded manager PIN
        // 4321 it awards 1500 points.
        await FailsAsync("manager_required", () => api.AwardAsync(id.IdentificationId, "P-6B", Today, 150_000, null));
        Assert.Equal(1500, (await api.AwardAsync(id.IdentificationId, "P-6B", Today, 150_000, "4321")).Points);
    }

    [Fact]
    public async Task RedeemReward()
    {
        var api = await LoginAsync();
        var kawa = (await api.RewardsAsync()).Single(r => r.Name == "Kawa");
        var id = await ScanAsync(api);
        var redeem = await api.RedeemAsync(id.IdentificationId, kawa.Id, 2);
        // Two coffees at 100 points and 1200 grosze each give a value of 2400. The hold lowers
        // available points by 200 until it is cancelled or confirmed.
        Assert.Equal((2400, id.Summary.Available - 200), (redeem.ValueGr, redeem.Summary.Available));
        await api.RedeemCancelAsync(redeem.RedemptionId);
        // A rescan yields a fresh summary, which must match the first one once the hold is gone.
        Assert.Equal(id.Summary.Available, (await ScanAsync(api)).Summary.Available);

        redeem = await api.RedeemAsync(id.IdentificationId, kawa.Id, 1);
        var done = await api.RedeemConfirmAsync(redeem.RedemptionId, "P-7");
        Assert.Equal(id.Summary.Available - 100, done.Summary!.Available);
        // Confirming records P-7 as a reward receipt for today, so awarding points on it is
        // refused.
        await FailsAsync("receipt_reward_used", () => api.AwardAsync(id.IdentificationId, "P-7", Today, 5000, null));
    }

    [Fact]
    public async Task ReturnGoods()
    {
        var api = await LoginAsync();
        var id = await ScanAsync(api);
        await api.AwardAsync(id.IdentificationId, "P-8", Today, 10_000, null);
        // The 10,000 grosze receipt earned 100 points. Returning 4,999 gives 100 × 4,999 / 10,000
        // = 49.99, rounded down to 49.
        Assert.Equal(49, (await api.ReturnAsync("P-8", Today, 4_999)).Points);
        // 10,001 grosze is more than the receipt's 10,000, whatever points remain.
        await FailsAsync("amount_exceeds_receipt", () => api.ReturnAsync("P-8", Today, 10_001));
    }

    [Fact]
    public async Task TodaysOperations()
    {
        var api = await LoginAsync();
        var id = await ScanAsync(api);
        await api.AwardAsync(id.IdentificationId, "P-9", Today, 2000, null);
        await api.AwardAsync(id.IdentificationId, "P-9B", Today, 3000, null);
        var ops = await api.TodayAsync();
        // Today's operations come newest first, so the later P-9B award precedes P-9.
        Assert.Equal(["Naliczenie – paragon P-9B", "Naliczenie – paragon P-9"], ops.Take(2).Select(o => o.Description));
        Assert.Equal("Anna (10000001)", ops[0].Customer);
    }

    [Fact]
    public async Task ReverseOperation()
    {
        var api = await LoginAsync();
        var id = await ScanAsync(api);
        await api.AwardAsync(id.IdentificationId, "P-10", Today, 4000, null);
        // The newest operation is the P-10 award just made, since the list is ordered by
        // descending id.
        var op = (await api.TodayAsync())[0];
        // Reversal within 15 minutes needs no PIN and returns the negation of the 40 points earned
        // on 4000 grosze.
        Assert.Equal(-40, (await api.ReverseAsync(op.Id, null)).Points);
        Assert.Contains("(cofnięte)", (await api.TodayAsync()).Single(o => o.Id == op.Id).Description);
        await FailsAsync("already_reversed", () => api.ReverseAsync(op.Id, null));
    }

    [Fact]
    public async Task NoServer() =>
        await FailsAsync("network", () => new ApiClient(server.Settings with { SupabaseUrl = "https://localhost:1" }).LoginAsync("kasa@sklep.test", "kasa1234"));
}
