/*
 * Drives the loyalty point-of-sale window: after a staff login or a resumed session, the cashier
 * identifies a customer by scan, manual card entry or e-mail, then awards points for a receipt,
 * issues a reward discount, records a return or reverses one of today's operations. Most server
 * actions go through RunAsync, which holds the shared _busy flag, turns ApiException codes into a
 * status message, a logout or a customer reset, and then restores focus. Award and reversal calls
 * are wrapped in WithManagerPinAsync, which retries once with a manager PIN. Three
 * DispatcherTimers run alongside: an idle timer that forgets the customer, a 30-second connection
 * probe and an update check every three hours.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalleNix.Services;

namespace ZalleNix;

/// <summary>
/// Kasa programu lojalnościowego: klient (karta/kod lub kod gościa) → paragon,
/// kwota, punkty. Sesja i połączenie sprawdzane cyklicznie; idle czyści dane.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// How long an identified customer stays on screen without a new identification before the idle
    /// timer wipes the data.
    /// </summary>
    private static readonly TimeSpan IdleClear = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Stays null when settings fail to load; every handler that reaches the server checks for null
    /// first, so the window stays inert instead of throwing.
    /// </summary>
    private readonly ApiClient? _api;
    /// <summary>
    /// Started fresh in ShowCustomer; its single tick clears the customer and stops itself, so it
    /// fires at most once per identification.
    /// </summary>
    private readonly DispatcherTimer _idleTimer = new() { Interval = IdleClear };
    /// <summary>
    /// Only started in EnterPosAsync and stopped on logout, so the probe runs only while a staff
    /// member is signed in.
    /// </summary>
    private readonly DispatcherTimer _connTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(3) };

    /// <summary>
    /// The currently identified customer; null means the scan card is shown, and award, reward and
    /// update actions refuse to run.
    /// </summary>
    private Identification? _customer;
    private bool _busy;
    private Updater? _updater;
    /// <summary>
    /// Reward list cached by RewardsCachedAsync; _rewardsAt records when it was fetched, in UTC.
    /// </summary>
    private List<Reward>? _rewards;
    private DateTime _rewardsAt;

    public MainWindow()
    {
        InitializeComponent();
        // The tick also stops the timer, so after one clear it stays idle until the next
        // ShowCustomer restarts it.
        _idleTimer.Tick += (_, _) => { ClearCustomer(); _idleTimer.Stop(); };
        _connTimer.Tick += async (_, _) => await CheckConnectionAsync();
        _updateTimer.Tick += async (_, _) => await CheckUpdatesAsync();
        SubtitleText.Text += " · wersja " + Updater.CurrentVersion;

        // A failure while loading settings or building the API client and updater lands in the
        // catch below and leaves _api and _updater null.
        try
        {
            var settings = AppSettings.Load();
            _api = new ApiClient(settings);
            _updater = new Updater(settings.UpdateUrl);
            if (!string.Equals(settings.Environment, "TEST", StringComparison.OrdinalIgnoreCase))
                EnvBadge.Visibility = Visibility.Collapsed;
            // Order matters: the session is resumed first, then one immediate update check runs,
            // and only then does the timer take over with three-hour checks.
            Loaded += async (_, _) => { await ResumeAsync(); await CheckUpdatesAsync(); _updateTimer.Start(); };
        }
        catch (Exception ex)
        {
            LoginError.Text = "Błąd konfiguracji: " + ex.Message;
            // With no API client, logging in cannot work, so the button is disabled and the error
            // text explains why.
            LoginButton.IsEnabled = false;
        }
    }

    private async Task ResumeAsync()
    {
        // Called from the Loaded handler; if settings failed, there is no client and the login
        // form stays as it is.
        if (_api == null) return;
        SetBusy(true);
        try
        {
            // A saved session that the server still accepts skips the login form and goes straight
            // to the POS panel.
            if (await _api.TryResumeAsync())
                await EnterPosAsync();
            else
                EmailBox.Focus();
        }
        catch (ApiException ex) { LoginError.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    // ------------------------------------------------------------------ login

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // The _busy check stops a double Enter or click from starting a second login while one is
        // still pending.
        if (_api == null || _busy) return;
        LoginError.Text = "";
        SetBusy(true);
        try
        {
            await _api.LoginAsync(EmailBox.Text, PasswordBox.Password);
            // The password is cleared only after a successful login; on an ApiException it stays
            // in the box so it can be retried.
            PasswordBox.Clear();
            await EnterPosAsync();
        }
        catch (ApiException ex) { LoginError.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private void Password_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the password box reuses the click handler, including its _busy guard.
        if (e.Key == Key.Enter) Login_Click(sender, e);
    }

    private async Task EnterPosAsync()
    {
        // Callers reach this only after checking _api, hence the null-forgiving operator; the
        // "staff" entry supplies the name and role shown in the header chip.
        var me = await _api!.MeAsync();
        var staff = me["staff"];
        StaffText.Text = $"{staff.Name} · {RoleName(staff.Role)}";
        LoginPanel.Visibility = Visibility.Collapsed;
        PosPanel.Visibility = Visibility.Visible;
        LogoutButton.Visibility = Visibility.Visible;
        StaffChip.Visibility = Visibility.Visible;
        ConnChip.Visibility = Visibility.Visible;
        SetOnline(true);
        _connTimer.Start();
        // Each entry to the POS starts with no customer and the scan box focused, then loads
        // today's operation list.
        ClearCustomer();
        await RefreshTodayAsync();
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (_api == null) return;
        // The server logout is awaited before the UI is reset, so the panels switch only after it
        // returns.
        await _api.LogoutAsync();
        ClearCustomer();
        TodayList.ItemsSource = null;
        StaffText.Text = "";
        PosPanel.Visibility = Visibility.Collapsed;
        LogoutButton.Visibility = Visibility.Collapsed;
        StaffChip.Visibility = Visibility.Collapsed;
        ConnChip.Visibility = Visibility.Collapsed;
        _connTimer.Stop();
        StatusBanner.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        EmailBox.Focus();
    }

    /// <summary>
    /// Unknown roles fall through unchanged, so a new server role still shows as its raw name.
    /// </summary>
    private static string RoleName(string role) => role switch
    {
        "cashier" => "kasa",
        "manager" => "kierownik",
        "admin" => "administrator",
        _ => role,
    };

    // --------------------------------------------------------------- customer

    private async void Scan_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // The box is cleared before the request, so the next scan starts empty even if this one
        // fails.
        var scan = ScanBox.Text;
        ScanBox.Clear();
        if (string.IsNullOrWhiteSpace(scan)) return;
        await RunAsync(async () =>
        {
            var id = await _api!.IdentifyScanAsync(scan);
            ShowCustomer(id);
        });
    }

    private async void Manual_Click(object sender, RoutedEventArgs e)
    {
        // Ask returns null on cancel; otherwise input[0] is the card number and input[1] the code,
        // in field order.
        var input = PromptWindow.Ask(this, "Wpisz kartę ręcznie",
            "Numer karty i 6-cyfrowy kod są pod kodem QR w aplikacji klienta.",
            new PromptWindow.Field("Numer karty (8 cyfr)"),
            new PromptWindow.Field("Kod (6 cyfr)"));
        if (input == null) { FocusInput(); return; }
        await RunAsync(async () =>
        {
            var id = await _api!.IdentifyManualAsync(input[0], input[1]);
            ShowCustomer(id);
        });
    }

    private async void Email_Click(object sender, RoutedEventArgs e)
    {
        var input = PromptWindow.Ask(this, "Szukaj klienta po e-mailu",
            "Tylko gdy klient nie ma przy sobie telefonu. Wyszukanie jest zapisywane w dzienniku.",
            new PromptWindow.Field("E-mail klienta"));
        if (input == null) { FocusInput(); return; }
        await RunAsync(async () =>
        {
            var id = await _api!.IdentifyEmailAsync(input[0]);
            ShowCustomer(id);
        });
    }

    /// <summary>
    /// Shared by all three identification paths; it fills the customer card, starts the reward
    /// hints without awaiting them, and restarts the idle countdown.
    /// </summary>
    private void ShowCustomer(Identification id)
    {
        _customer = id;
        var m = id.Member;
        // Customers without a first name get a generic label and the letter C as their initial.
        CustomerName.Text = string.IsNullOrEmpty(m.FirstName) ? "Klient Alberel Club" : m.FirstName;
        CustomerInitial.Text = string.IsNullOrEmpty(m.FirstName) ? "C" : m.FirstName[..1].ToUpperInvariant();
        CustomerCard.Text = $"Karta {m.CardNo}" + (string.IsNullOrEmpty(m.Email) ? "" : " · " + m.Email);
        ShowPoints(id.Summary);
        CustomerPanel.Visibility = Visibility.Visible;
        ScanCard.Visibility = Visibility.Collapsed;
        RewardHintPanel.Visibility = Visibility.Collapsed;
        // Fire-and-forget: the hints load in the background so the receipt field is usable at
        // once; ShowRewardHintsAsync checks that the customer is still the same before drawing.
        _ = ShowRewardHintsAsync(id);
        ReceiptNoBox.Clear();
        AmountBox.Clear();
        SetStatus("Klient rozpoznany. Wpisz numer paragonu i kwotę.", true);
        // Stop then Start restarts the countdown from the full five minutes, even if a previous
        // customer's timer was still running.
        _idleTimer.Stop();
        _idleTimer.Start();
        ReceiptNoBox.Focus();
    }

    private void ShowPoints(Summary s)
    {
        AvailableText.Text = $"{s.Available} pkt";
        PendingText.Text = $"{s.Pending} pkt";
    }

    private void ClearCustomer_Click(object sender, RoutedEventArgs e)
    {
        ClearCustomer();
        SetStatus("", true);
    }

    /// <summary>
    /// Does not touch the status banner, so a success message set just before, as in Award_Click,
    /// stays visible.
    /// </summary>
    private void ClearCustomer()
    {
        _customer = null;
        CustomerPanel.Visibility = Visibility.Collapsed;
        ScanCard.Visibility = Visibility.Visible;
        ReceiptNoBox.Clear();
        AmountBox.Clear();
        ScanBox.Clear();
        ScanBox.Focus();
    }

    private void ReceiptNo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) AmountBox.Focus();
    }

    private void Amount_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Award_Click(sender, e);
    }

    /// <summary>
    /// Validates locally before any server call: an empty receipt number is reported first, then an
    /// unparseable amount, each refocusing its own field.
    /// </summary>
    private async void Award_Click(object sender, RoutedEventArgs e)
    {
        if (_customer == null || _busy) return;
        var receiptNo = ReceiptNoBox.Text.Trim();
        // A null result marks invalid input; the value is in hundredths, since the PIN message
        // divides it by 100 to show zł, so 12345 reads as 123.45 zł.
        var amount = Messages.ParseAmountGr(AmountBox.Text);
        if (receiptNo.Length == 0)
        {
            SetStatus(Messages.For("receipt_no_invalid"), false);
            ReceiptNoBox.Focus();
            return;
        }
        if (amount == null)
        {
            SetStatus(Messages.For("amount_invalid"), false);
            AmountBox.Focus();
            return;
        }

        // The customer is copied to a local so the call and the final message still have it after
        // ClearCustomer sets _customer to null.
        var customer = _customer;
        await RunAsync(async () =>
        {
            var result = await WithManagerPinAsync(pin =>
                    _api!.AwardAsync(customer.IdentificationId, receiptNo, Today, amount.Value, pin),
                $"Kwota {amount.Value / 100m:N2} zł przekracza limit – potrzebna zgoda kierownika.");
            // Null here only means the operator cancelled the PIN prompt; WithManagerPinAsync has
            // already set the status.
            if (result == null) return; // anulowano PIN-em
            var name = string.IsNullOrEmpty(customer.Member.FirstName) ? "Klient" : customer.Member.FirstName;
            ClearCustomer();
            SetStatus($"✔ {name}: +{result.Points} pkt za paragon {receiptNo}. Saldo: {result.Summary?.Available} pkt.", true);
            await RefreshTodayAsync();
        });
    }

    /// <summary>
    /// Pobiera cennik sklepu (cache 5 min).
    /// </summary>
    private async Task<List<Reward>> RewardsCachedAsync()
    {
        // The list is reused for five minutes; e.g. fetched at 12:00:00 UTC, a call at 12:04:59
        // returns the cache, while one at 12:05:01 refetches.
        if (_rewards == null || DateTime.UtcNow - _rewardsAt > TimeSpan.FromMinutes(5))
        {
            _rewards = await _api!.RewardsAsync();
            _rewardsAt = DateTime.UtcNow;
        }
        return _rewards;
    }

    /// <summary>
    /// Pasywna podpowiedź: po wczytaniu klienta pokazuje pod kartą punktów, na
    /// co stać go teraz, a gdy na nic – najbliższą nagrodę i ile mu brakuje.
    /// Kliknięcie chipa uruchamia wydanie tej nagrody.
    /// </summary>
    private async Task ShowRewardHintsAsync(Identification id)
    {
        List<Reward> rewards;
        try { rewards = await RewardsCachedAsync(); }
        catch (ApiException) { return; } // offline – podpowiedzi pomijamy
        // The hint is dropped if the operator cleared or replaced the customer while the rewards
        // were loading; ReferenceEquals compares instances, so even a re-scan of the same card
        // counts as a new customer.
        if (!ReferenceEquals(_customer, id) || rewards.Count == 0) return; // zdążył wyjść

        RenderRewardHints(rewards, id.Summary.Available);
    }

    /// <summary>
    /// Example with costs 50, 100 and 200: with 120 points, chips show 100 then 50 (most expensive
    /// first) and the next-reward line is hidden; with 30 points, no chips show and the text reads
    /// the 50-point reward with 20 missing.
    /// </summary>
    private void RenderRewardHints(List<Reward> rewards, int available)
    {
        var affordable = rewards.Where(r => r.PointsCost <= available)
            .OrderByDescending(r => r.PointsCost).ToList();

        RewardChips.Children.Clear();
        foreach (var r in affordable)
        {
            var chip = new Button
            {
                Style = (Style)FindResource("ChipButton"),
                Content = $"{r.Name} · {r.PointsCost} pkt",
                Tag = r,
            };
            // Each chip starts the reward flow with its own reward preselected; StartRewardAsync
            // itself rejects clicks while busy or after the customer is gone.
            chip.Click += async (_, _) => await StartRewardAsync(r);
            RewardChips.Children.Add(chip);
        }

        RewardHintTitle.Text = affordable.Count > 0
            ? "MOŻE WYMIENIĆ (KLIKNIJ, ABY WYDAĆ NAGRODĘ)"
            : "NAJBLIŻSZA NAGRODA";
        RewardChips.Visibility = affordable.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var next = rewards.Where(r => r.PointsCost > available)
            .OrderBy(r => r.PointsCost).FirstOrDefault();
        NextRewardText.Visibility = affordable.Count == 0 && next != null
            ? Visibility.Visible : Visibility.Collapsed;
        if (next != null)
        {
            NextRewardText.Text = $"{next.Name} – brakuje {next.PointsCost - available} pkt";
        }

        // The panel is hidden only when nothing is affordable and nothing costs more, which can
        // happen only if the list is empty.
        RewardHintPanel.Visibility = affordable.Count > 0 || next != null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Flow wydania nagrody: rezerwacja → dialog paragonu → potwierdzenie.
    /// Anulowanie dialogu paragonu cofa rezerwację i zwraca punkty. Używane przez
    /// przycisk „Wydaj nagrodę” oraz chipy podpowiedzi (wtedy <paramref name="preselect"/>).
    /// </summary>
    private async Task StartRewardAsync(Reward? preselect)
    {
        if (_customer == null || _busy) return;
        var customer = _customer;
        await RunAsync(async () =>
        {
            var rewards = await RewardsCachedAsync();
            // The cached list is reused here; an empty list stops the flow before any dialog
            // opens.
            if (rewards.Count == 0)
            {
                SetStatus("Brak nagród do wymiany w sklepie.", false);
                return;
            }
            var picked = RewardWindow.Ask(this, rewards, customer.Summary.Available, preselect?.Id);
            if (picked == null) return;
            var (reward, qty) = picked.Value;

            // This reserves the points for the reward; from here on, every exit path either
            // confirms or cancels the redemption.
            var redeem = await _api!.RedeemAsync(customer.IdentificationId, reward.Id, qty);

            // ValueGr is in hundredths, so 1550 becomes a 15.50 zł discount for the cashier to
            // apply.
            var discount = redeem.ValueGr / 100m;
            var paragon = PromptWindow.Ask(this, "Udziel rabatu", $"Udziel rabatu {discount:N2} zł na paragonie ({reward.Name}).\n\n"
                    + "Po wydrukowaniu paragonu wpisz jego numer i kliknij OK. Anuluj = punkty wracają do klienta.",
                new PromptWindow.Field("Numer paragonu"));

            // An empty receipt number counts as a cancel, so held points are never confirmed
            // without a receipt.
            if (paragon == null || paragon[0].Length == 0)
            {
                await _api!.RedeemCancelAsync(redeem.RedemptionId);
                SetStatus("Nagroda anulowana – punkty wróciły do klienta.", true);
                return;
            }

            PointsResult done;
            try { done = await _api!.RedeemConfirmAsync(redeem.RedemptionId, paragon[0]); }
            catch (ApiException)
            {
                // A failed confirmation must not leave the points held, so the redemption is
                // cancelled (a failed cancel changes nothing) and RunAsync shows the confirmation's error.
                try { await _api!.RedeemCancelAsync(redeem.RedemptionId); } catch (ApiException) { }
                throw;
            }
            // The name is taken from the local copy before ClearCustomer resets the screen.
            var clientName = string.IsNullOrEmpty(customer.Member.FirstName) ? "Klient" : customer.Member.FirstName;
            ClearCustomer();
            SetStatus($"✔ {clientName}: {reward.Name} – rabat {discount:N2} zł na paragonie {paragon[0]} "
                    + $"(bez punktów za ten paragon). Saldo: {done.Summary?.Available} pkt.", true);
            await RefreshTodayAsync();
        });
    }

    private async void Reward_Click(object sender, RoutedEventArgs e)
    {
        await StartRewardAsync(null);
    }

    private async void Return_Click(object sender, RoutedEventArgs e)
    {
        // The date field is prefilled with today's local date in yyyy-MM-dd form; a cancel returns
        // null and only refocuses.
        var input = PromptWindow.Ask(this, "Zwrot w sklepie",
            "Punkty zostaną odjęte proporcjonalnie do zwracanej kwoty (nie więcej, niż naliczono za paragon).",
            new PromptWindow.Field("Numer paragonu"),
            new PromptWindow.Field("Data paragonu (RRRR-MM-DD)", Today.ToString("yyyy-MM-dd")),
            new PromptWindow.Field("Zwracana kwota (zł)"));
        if (input == null) { FocusInput(); return; }
        // Date and amount are checked before any server call; a bad value only sets a status and
        // leaves the form closed.
        if (!DateOnly.TryParse(input[1], out var date))
        {
            SetStatus("Niepoprawna data paragonu.", false);
            return;
        }
        var amount = Messages.ParseAmountGr(input[2]);
        if (amount == null)
        {
            SetStatus(Messages.For("amount_invalid"), false);
            return;
        }
        await RunAsync(async () =>
        {
            var result = await _api!.ReturnAsync(input[0], date, amount.Value);
            SetStatus($"✔ Zwrot zapisany: −{result.Points} pkt (paragon {input[0]}).", true);
            await RefreshTodayAsync();
        });
    }

    // ------------------------------------------------------------- operations

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Going through RunAsync adds the busy guard and error handling that a bare
        // RefreshTodayAsync call lacks.
        await RunAsync(() => RefreshTodayAsync());
    }

    private async Task RefreshTodayAsync()
    {
        var ops = await _api!.TodayAsync();
        ShowToday(ops);
    }

    private void ShowToday(IReadOnlyCollection<Operation> ops)
    {
        TodayList.ItemsSource = ops;
        TodayEmpty.Visibility = ops.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Polish plural forms: 1 gives the singular, counts ending in 2–4 other than 12–14 take
        // one form (22 → "22 operacje"), and all others, such as 5 or 12, take the genitive ("12
        // operacji").
        TodayCount.Text = ops.Count switch
        {
            0 => "",
            1 => "1 operacja",
            _ when ops.Count % 10 is >= 2 and <= 4 && ops.Count % 100 is < 12 or > 14 => $"{ops.Count} operacje",
            _ => $"{ops.Count} operacji",
        };
    }

    private async void Reverse_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must carry the Operation to reverse; any other sender, or a
        // busy window, is ignored.
        if (sender is not Button b || b.Tag is not Operation op || _busy) return;
        // A prompt with no fields serves as a yes/no confirmation; null means the operator
        // declined.
        var confirm = PromptWindow.Ask(this, "Cofnąć operację?", $"{op.Customer}\n{op.Description}\n{op.PointsText} pkt");
        if (confirm == null) { FocusInput(); return; }
        await RunAsync(async () =>
        {
            var result = await WithManagerPinAsync(pin => _api!.ReverseAsync(op.Id, pin),
                "Cofnięcie starszej operacji wymaga zgody kierownika.");
            if (result == null) return; // anulowano PIN-em
            SetStatus("✔ Operacja cofnięta.", true);
            await RefreshTodayAsync();
        });
    }

    // ------------------------------------------------------------ connection

    private async Task CheckConnectionAsync()
    {
        // Skipped while another request runs or before login, so the probe never overlaps user
        // actions.
        if (_api == null || _busy || PosPanel.Visibility != Visibility.Visible) return;
        try
        {
            await _api.MeAsync();
            SetOnline(true);
        }
        catch (ApiException ex) { SetOnline(ex.Code != "network"); }
    }

    private void SetOnline(bool online)
    {
        ConnDot.Fill = (Brush)FindResource(online ? "Success" : "Danger");
        ConnText.Text = online ? "Połączono" : "Brak połączenia";
    }

    // --------------------------------------------------------------- updates

    private async Task CheckUpdatesAsync()
    {
        // Null when settings failed, so no update check runs.
        if (_updater == null) return;
        var version = await _updater.CheckAndDownloadAsync();
        // A null version means no new download is ready, and the button stays hidden.
        if (version == null) return;
        UpdateText.Text = "Wersja " + version + " – uruchom ponownie";
        UpdateButton.Visibility = Visibility.Visible;
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        // The restart is refused mid-request or while a customer is being served, so no
        // transaction is cut off.
        if (_busy || _customer != null)
        {
            SetStatus("Najpierw zakończ obsługę klienta – potem uruchom aktualizację.", false);
            return;
        }
        _updater?.ApplyAndRestart();
    }

    // ------------------------------------------------------------------ misc

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Wykonuje <paramref name="call"/>; przy błędzie „manager_required” pyta
    /// o PIN kierownika i powtarza z nim. Zwraca null gdy operator anulował PIN-em
    /// (status już ustawiony).
    /// </summary>
    private async Task<T?> WithManagerPinAsync<T>(Func<string?, Task<T>> call, string reason) where T : class
    {
        // First attempt without a PIN; only the "manager_required" code triggers the prompt, and
        // all other errors pass straight to the caller.
        try
        {
            return await call(null);
        }
        catch (ApiException ex) when (ex.Code == "manager_required")
        {
            var pin = PromptWindow.Ask(this, "PIN kierownika", reason,
                new PromptWindow.Field("PIN kierownika", "", true));
            // An empty PIN is treated like a cancel rather than sent to the server.
            if (pin == null || pin[0].Length == 0)
            {
                SetStatus("Anulowano – brak zgody kierownika.", false);
                return null;
            }
            // Exactly one retry: if the PIN is rejected, that exception propagates to RunAsync,
            // which shows its message.
            return await call(pin[0]);
        }
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A second action started while one is pending returns silently instead of queueing.
        if (_busy || _api == null) return;
        SetBusy(true);
        try
        {
            await action();
            SetOnline(true);
        }
        catch (ApiException ex)
        {
            SetOnline(ex.Code != "network");
            SetStatus(ex.Message, false);
            // An "unauthorized" code forces the full logout path; "identification_expired" only
            // drops the customer so they can be scanned again.
            if (ex.Code == "unauthorized") Logout_Click(this, new RoutedEventArgs());
            else if (ex.Code == "identification_expired") ClearCustomer();
        }
        finally
        {
            SetBusy(false);
            // Runs on success and failure alike, so the cursor, buttons and focus always return to
            // a usable state.
            FocusInput();
        }
    }

    private void FocusInput()
    {
        // Before login there is nothing to focus on the POS panel; afterwards focus goes to the
        // next field the cashier needs: scan, receipt number, then amount.
        if (PosPanel.Visibility != Visibility.Visible) return;
        if (_customer == null) ScanBox.Focus();
        else if (ReceiptNoBox.Text.Length == 0) ReceiptNoBox.Focus();
        else AmountBox.Focus();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Cursor = busy ? Cursors.Wait : null;
        // Login stays disabled without an API client even when not busy.
        LoginButton.IsEnabled = !busy && _api != null;
        AwardButton.IsEnabled = !busy;
        RewardButton.IsEnabled = !busy;
    }

    private void SetStatus(string text, bool ok)
    {
        // Leading check marks and spaces are trimmed because the icon already shows success; e.g.
        // "✔ Operacja cofnięta." is shown as "Operacja cofnięta.".
        text = text.TrimStart('✔', ' ');
        StatusText.Text = text;
        // Empty text hides the banner, which is how ClearCustomer_Click dismisses it.
        StatusBanner.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        var color = (Brush)FindResource(ok ? "Success" : "Danger");
        var soft = (Brush)FindResource(ok ? "SuccessSoft" : "DangerSoft");
        StatusBanner.Background = soft;
        StatusText.Foreground = color;
        StatusIcon.Foreground = color;
        StatusIcon.Text = ok ? "\uE73E" : "\uE783"; // ✓ / ⚠ w ikonach Fluent
    }
}
