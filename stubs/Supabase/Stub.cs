// Stand-in serwera Supabase kasy: logowanie (Auth) i Edge Functions programu lojalnościowego
// wg ../shared/API.md. Cały stan jest w pamięci; każda odpowiedź jest liczona z żądania i stanu.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SupabaseStub;

/// <summary>Odpowiedź błędu: status HTTP i kod z Messages kasy.</summary>
public sealed class StubError(int status, string code) : Exception(code)
{
    public int Status { get; } = status;
}

public sealed class Stub
{
    private const int ExpiresIn = 3600;
    private static readonly TimeSpan HoldTime = TimeSpan.FromMinutes(10);
    private static readonly Regex ScanForm = new(@"^card:(\d{8}):(\d{6})$");

    private sealed record StaffUser(string Email, string Password, string Name, string Role, bool Active, string? Pin);
    private sealed record Session(StaffUser Staff, string Refresh, DateTime Expires);
    private sealed record Ident(Member Member, DateTime At);
    private sealed record Reward(string Id, string Name, int PointsCost, int ValueGr, bool Active);
    private sealed record Hold(Member Member, Reward Reward, int Points, DateTime At);

    private sealed class Member(string cardNo, string email, string? firstName)
    {
        public string CardNo { get; } = cardNo;
        public string Email { get; } = email;
        public string? FirstName { get; } = firstName;
        public string Code { get; set; } = "";
        public DateTime CodeAt { get; set; }
        public bool CodeUsed { get; set; }
    }

    private sealed class Op
    {
        public long Id { get; set; }
        public required Member Member { get; init; }
        public required string Type { get; init; }
        public int Points { get; init; }
        public string? Note { get; init; }
        public DateTime At { get; set; }
        /// <summary>Od tej chwili punkty są dostępne; wcześniej oczekują.</summary>
        public DateTime AvailableAt { get; init; }
        public bool Reversed { get; set; }
        public string? ReceiptNo { get; init; }
        public DateOnly Date { get; init; }
        public int AmountGr { get; init; }
        /// <summary>Paragon, z którego zwrot odejmuje punkty.</summary>
        public Op? Source { get; init; }
    }

    private readonly object _gate = new();
    private readonly List<StaffUser> _staff =
    [
        new("kasa@sklep.test", "kasa1234", "Ewa Kasjer", "cashier", true, null),
        new("kierownik@sklep.test", "kierownik1234", "Jan Kierownik", "manager", true, "4321"),
        new("byly@sklep.test", "byly1234", "Adam Były", "cashier", false, null),
    ];
    private readonly List<Member> _members =
    [
        new("10000001", "anna@example.com", "Anna"),
        new("10000002", "piotr@example.com", "Piotr"),
        new("10000003", "klient@example.com", null),
    ];
    private readonly List<Reward> _rewards =
    [
        new("kawa", "Kawa", 100, 1200, true),
        new("rabat-20", "Rabat 20 zł", 500, 2000, true),
        new("torba", "Torba", 1500, 4000, true),
        new("parasol", "Parasol", 800, 3000, false),
    ];
    private readonly List<Op> _ops = [];
    private readonly Dictionary<string, Session> _access = [];
    private readonly Dictionary<string, StaffUser> _refresh = [];
    private readonly Dictionary<string, (int Count, DateTime At)> _failures = [];
    private readonly Dictionary<string, Ident> _idents = [];
    private readonly Dictionary<string, Hold> _holds = [];
    private readonly HashSet<(string, DateOnly)> _rewardReceipts = [];

    private Stub()
    {
        // Historia sprzed 20 dni, żeby klienci mieli już dostępne punkty.
        var past = DateTime.UtcNow.AddDays(-20);
        foreach (var (m, points) in _members.Zip([1200, 300]))
            _ops.Add(new Op { Id = _ops.Count + 1, Member = m, Type = "receipt_store", Points = points, Note = "paragon S" + m.CardNo,
                At = past, AvailableAt = past, ReceiptNo = "S" + m.CardNo, Date = DateOnly.FromDateTime(past), AmountGr = points * 100 });
        foreach (var m in _members) NewCode(m.CardNo);
    }

    /// <summary>Buduje serwer na https://localhost:5443 (certyfikat deweloperski), chyba że --urls mówi inaczej.</summary>
    public static WebApplication Create(string[] args, out Stub stub)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("https://localhost:5443");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var s = stub = new Stub();
        app.Use(async (ctx, next) =>
        {
            try
            {
                // This stub only checks that an apikey header is present; Supabase rejects
                // requests whose key is not a valid project key.
                if (string.IsNullOrEmpty(ctx.Request.Headers["apikey"])) throw new StubError(401, "unauthorized");
                await next(ctx);
            }
            catch (StubError e)
            {
                ctx.Response.StatusCode = e.Status;
                await ctx.Response.WriteAsJsonAsync(new { error = e.Message });
            }
        });
        // Any grant_type other than refresh_token is treated here as a password login, whereas
        // Supabase Auth rejects unsupported grant types.
        app.MapPost("/auth/v1/token", async (HttpContext ctx, string grant_type) => s.Token(grant_type, await Body(ctx)));
        app.MapPost("/auth/v1/logout", (HttpContext ctx) => s.Logout(Bearer(ctx)));
        app.MapPost("/functions/v1/{name}", async (HttpContext ctx, string name) => s.Function(name, Bearer(ctx), await Body(ctx)));
        app.MapPost("/stub/v1/card-code", async (HttpContext ctx) =>
        {
            var (code, scan) = s.NewCode((string?)(await Body(ctx))["card_no"] ?? "");
            return new { code, scan };
        });
        return app;
    }

    public void Print(ICollection<string> urls)
    {
        Console.WriteLine("Stand-in Supabase (stan w pamięci): " + string.Join(", ", urls));
        Console.WriteLine("Pracownicy (e-mail / hasło):");
        foreach (var s in _staff)
            Console.WriteLine($"  {s.Email} / {s.Password}: {s.Name}, {s.Role}" + (s.Pin == null ? "" : $", PIN {s.Pin}") + (s.Active ? "" : ", nieaktywny"));
        Console.WriteLine("Klienci (karta, e-mail, imię, kod ważny 5 min, tekst QR):");
        foreach (var m in _members)
            Console.WriteLine($"  {m.CardNo}  {m.Email}  {m.FirstName ?? "(bez imienia)"}  {m.Code}  card:{m.CardNo}:{m.Code}");
        Console.WriteLine("Nowy kod: POST /stub/v1/card-code {\"card_no\":\"...\"} z nagłówkiem apikey.");
    }

    /// <summary>Świeży jednorazowy kod karty, jak pokazuje go aplikacja klienta.</summary>
    public (string Code, string Scan) NewCode(string cardNo)
    {
        lock (_gate)
        {
            var m = _members.FirstOrDefault(x => x.CardNo == cardNo) ?? throw new StubError(404, "member_not_found");
            m.Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            m.CodeAt = DateTime.UtcNow;
            m.CodeUsed = false;
            return (m.Code, $"card:{m.CardNo}:{m.Code}");
        }
    }

    private static async Task<JsonObject> Body(HttpContext ctx) => await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? [];

    private static string Text(JsonObject b, string key) => ((string?)b[key] ?? "").Trim();

    /// <summary>Data paragonu w formacie yyyy-MM-dd; null gdy jej nie ma albo jest inna.</summary>
    private static DateOnly? Date(JsonObject b) =>
        DateOnly.TryParseExact((string?)b["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    private static string Bearer(HttpContext ctx) => ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    private static StubError Bad(string code) => new(400, code);

    private static StubError NotFound(string code) => new(404, code);

    private static StubError Conflict(string code) => new(409, code);

    // ------------------------------------------------------------------ Auth

    private object Token(string grant, JsonObject b)
    {
        lock (_gate)
        {
            if (grant == "refresh_token")
            {
                // Refresh token działa raz: odnowienie wydaje nowy.
                if (!_refresh.Remove((string?)b["refresh_token"] ?? "", out var user)) throw Bad("invalid_grant");
                return Issue(user);
            }
            var email = Text(b, "email").ToLowerInvariant();
            var failed = _failures.GetValueOrDefault(email);
            if (failed.Count >= 5 && DateTime.UtcNow - failed.At < TimeSpan.FromMinutes(5)) throw new StubError(429, "too_many_attempts");
            var staff = _staff.FirstOrDefault(s => s.Email == email && s.Password == (string?)b["password"]);
            if (staff == null)
            {
                _failures[email] = (failed.Count + 1, DateTime.UtcNow);
                throw Bad("invalid_grant");
            }
            _failures.Remove(email);
            return Issue(staff);
        }
    }

    private object Issue(StaffUser staff)
    {
        // Tokens here are random hex strings looked up in memory, whereas Supabase Auth issues
        // signed JWT access tokens.
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _access[access] = new Session(staff, refresh, DateTime.UtcNow.AddSeconds(ExpiresIn));
        _refresh[refresh] = staff;
        return new { access_token = access, refresh_token = refresh, expires_in = ExpiresIn };
    }

    private IResult Logout(string token)
    {
        lock (_gate)
        {
            if (_access.Remove(token, out var session)) _refresh.Remove(session.Refresh);
        }
        return Results.NoContent();
    }

    // -------------------------------------------------------- Edge Functions

    private object Function(string name, string token, JsonObject b)
    {
        lock (_gate)
        {
            if (!_access.TryGetValue(token, out var session) || session.Expires < DateTime.UtcNow) throw new StubError(401, "unauthorized");
            if (!session.Staff.Active) throw new StubError(403, "staff_inactive");
            return name switch
            {
                "me" => new { staff = new { name = session.Staff.Name, role = session.Staff.Role } },
                "identify" => Identify(b),
                "award" => Award(b),
                "rewards" => new { rewards = _rewards.Where(r => r.Active).Select(r => new { id = r.Id, name = r.Name, points_cost = r.PointsCost }).ToList() },
                "redeem" => Redeem(b),
                "redeem-cancel" => _holds.Remove((string?)b["redemption_id"] ?? "") ? new { } : throw NotFound("reservation_not_found"),
                "redeem-confirm" => RedeemConfirm(b),
                "return" => Return(b),
                "today" => TodayOperations(),
                "reverse" => Reverse(b),
                _ => throw NotFound("server_error"),
            };
        }
    }

    private object Identify(JsonObject b)
    {
        Member member;
        if (b["email"] is { } email)
            member = _members.FirstOrDefault(m => string.Equals(m.Email, ((string?)email)?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("member_not_found");
        else
        {
            string card, code;
            if (b["card_no"] != null)
                (card, code) = (Text(b, "card_no"), Text(b, "code"));
            else
            {
                var scan = ScanForm.Match(Text(b, "scan"));
                if (!scan.Success) throw Bad("scan_invalid");
                (card, code) = (scan.Groups[1].Value, scan.Groups[2].Value);
            }
            member = _members.FirstOrDefault(m => m.CardNo == card) ?? throw NotFound("member_not_found");
            if (code != member.Code || DateTime.UtcNow - member.CodeAt > TimeSpan.FromMinutes(5)) throw Bad("code_expired");
            if (member.CodeUsed) throw Conflict("code_used");
            member.CodeUsed = true;
        }
        var id = Guid.NewGuid().ToString();
        _idents[id] = new Ident(member, DateTime.UtcNow);
        return new { identification_id = id, member = Json(member), summary = Summary(member) };
    }

    private object Award(JsonObject b)
    {
        var member = Identified(b);
        var receiptNo = Text(b, "receipt_no");
        var amount = (int?)b["amount_gr"] ?? 0;
        if (receiptNo.Length == 0) throw Bad("receipt_no_invalid");
        if (amount <= 0 || amount > 100_000_000) throw Bad("amount_invalid");
        if (Date(b) is not { } date || date != Today) throw Bad("receipt_not_today");
        if (Receipt(receiptNo, date) != null) throw Conflict("receipt_already_awarded");
        if (_rewardReceipts.Contains((receiptNo, date))) throw Conflict("receipt_reward_used");
        if (amount > 100_000 && !ManagerPin(b)) throw new StubError(403, "manager_required");
        var op = Add(new Op { Member = member, Type = "receipt_store", Points = amount / 100, Note = "paragon " + receiptNo,
            AvailableAt = DateTime.UtcNow.AddDays(14), ReceiptNo = receiptNo, Date = date, AmountGr = amount });
        return new { points = op.Points, summary = Summary(member) };
    }

    private object Redeem(JsonObject b)
    {
        var member = Identified(b);
        var reward = _rewards.FirstOrDefault(r => r.Active && r.Id == (string?)b["reward_id"]);
        var qty = (int?)b["qty"] ?? 0;
        if (reward == null || qty < 1) throw Conflict("reward_unavailable");
        var points = reward.PointsCost * qty;
        if (Available(member) < points) throw Conflict("insufficient_points");
        var id = Guid.NewGuid().ToString();
        _holds[id] = new Hold(member, reward, points, DateTime.UtcNow);
        return new { redemption_id = id, value_gr = reward.ValueGr * qty, summary = Summary(member) };
    }

    private object RedeemConfirm(JsonObject b)
    {
        if (!_holds.Remove((string?)b["redemption_id"] ?? "", out var hold)) throw NotFound("reservation_not_found");
        if (DateTime.UtcNow - hold.At > HoldTime) throw new StubError(410, "reservation_expired");
        Add(new Op { Member = hold.Member, Type = "redeem", Points = -hold.Points, Note = hold.Reward.Name, AvailableAt = DateTime.UtcNow });
        // Paragon z rabatem za nagrodę nie dostaje dziś punktów.
        _rewardReceipts.Add((Text(b, "receipt_no"), Today));
        return new { summary = Summary(hold.Member) };
    }

    private object Return(JsonObject b)
    {
        var receiptNo = Text(b, "receipt_no");
        var amount = (int?)b["amount_gr"] ?? 0;
        var receipt = Date(b) is { } date ? Receipt(receiptNo, date) : null;
        if (receipt == null) throw NotFound("receipt_not_found");
        if (amount <= 0) throw Bad("amount_invalid");
        if (amount > receipt.AmountGr) throw Bad("amount_exceeds_receipt");
        // Proporcjonalnie do kwoty, w dół, i nie więcej, niż zostało z punktów paragonu.
        var left = receipt.Points + _ops.Where(o => o.Source == receipt && o.Type == "refund" && !o.Reversed).Sum(o => o.Points);
        var points = Math.Min((int)((long)receipt.Points * amount / receipt.AmountGr), left);
        Add(new Op { Member = receipt.Member, Type = "refund", Points = -points, Note = "paragon " + receiptNo,
            AvailableAt = receipt.AvailableAt, Source = receipt });
        return new { points, summary = Summary(receipt.Member) };
    }

    private object TodayOperations() => new
    {
        operations = _ops.Where(o => DateOnly.FromDateTime(o.At.ToLocalTime()) == Today).OrderByDescending(o => o.Id).Select(o => new
        {
            id = o.Id,
            type = o.Type,
            points = o.Points,
            note = o.Note,
            created_at = new DateTimeOffset(o.At),
            reversed = o.Reversed,
            reversible = !o.Reversed && o.Type is "receipt_store" or "refund",
            member = Json(o.Member),
        }).ToList(),
    };

    private object Reverse(JsonObject b)
    {
        var op = _ops.FirstOrDefault(o => o.Id == ((long?)b["operation_id"] ?? 0)) ?? throw NotFound("operation_not_found");
        if (op.Type is not ("receipt_store" or "refund")) throw Conflict("not_reversible");
        if (op.Reversed) throw Conflict("already_reversed");
        if (DateTime.UtcNow - op.At > TimeSpan.FromMinutes(15) && !ManagerPin(b)) throw new StubError(403, "manager_required");
        op.Reversed = true;
        Add(new Op { Member = op.Member, Type = "reversal", Points = -op.Points, Note = op.Note, AvailableAt = op.AvailableAt, Source = op });
        return new { points = -op.Points, summary = Summary(op.Member) };
    }

    // ----------------------------------------------------------------- zasady

    private Member Identified(JsonObject b)
    {
        if (!_idents.TryGetValue((string?)b["identification_id"] ?? "", out var id) || DateTime.UtcNow - id.At > TimeSpan.FromMinutes(10))
            throw Bad("identification_expired");
        return id.Member;
    }

    private bool ManagerPin(JsonObject b) =>
        (string?)b["manager_pin"] is { Length: > 0 } pin && _staff.Any(s => s.Active && s.Pin == pin && s.Role is "manager" or "admin");

    private Op? Receipt(string receiptNo, DateOnly date) =>
        _ops.FirstOrDefault(o => o.Type == "receipt_store" && !o.Reversed && o.ReceiptNo == receiptNo && o.Date == date);

    private Op Add(Op op)
    {
        op.Id = _ops.Count + 1;
        op.At = DateTime.UtcNow;
        _ops.Add(op);
        return op;
    }

    /// <summary>Dostępne punkty: już nieoczekujące, bez trzymanych rezerwacji.</summary>
    private int Available(Member m)
    {
        var now = DateTime.UtcNow;
        return _ops.Where(o => o.Member == m && o.AvailableAt <= now).Sum(o => o.Points)
            - _holds.Values.Where(h => h.Member == m && now - h.At <= HoldTime).Sum(h => h.Points);
    }

    private object Summary(Member m) => new
    {
        balance = _ops.Where(o => o.Member == m).Sum(o => o.Points),
        available = Available(m),
        pending = _ops.Where(o => o.Member == m && o.AvailableAt > DateTime.UtcNow).Sum(o => o.Points),
    };

    private static object Json(Member m) => new { first_name = m.FirstName, card_no = m.CardNo, email = m.Email };
}
