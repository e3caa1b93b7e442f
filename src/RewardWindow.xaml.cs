/*
 * Lets the cashier pick a reward and a quantity. Ok_Click closes the dialog with true only after
 * checking three things: a reward is selected, the quantity is a whole number of at least 1, and
 * cost times quantity fits within the available points. Because of that, Ask can cast the
 * selection and parse the quantity without further checks.
 */
using System.Windows;
using ZalleNix.Services;

namespace ZalleNix;

/// <summary>Wybór nagrody i ilości; nie przepuszcza wyboru, na który klienta nie stać.</summary>
public sealed partial class RewardWindow : Window
{
    private readonly int _available;

    private RewardWindow(List<Reward> rewards, int available, string? preselectId)
    {
        InitializeComponent();
        _available = available;
        AvailableText.Text = $"Dostępne: {available} pkt";
        RewardList.ItemsSource = rewards;
        RewardList.SelectedItem = rewards.FirstOrDefault(r => r.Id == preselectId);
        Loaded += (_, _) => QtyBox.Focus();
    }

    /// <summary>Zwraca wybraną nagrodę i ilość albo null, gdy anulowano.</summary>
    public static (Reward, int)? Ask(Window owner, List<Reward> rewards, int available, string? preselectId)
    {
        var w = new RewardWindow(rewards, available, preselectId) { Owner = owner };
        return w.ShowDialog() == true ? ((Reward)w.RewardList.SelectedItem, int.Parse(w.QtyBox.Text)) : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (RewardList.SelectedItem is not Reward reward) { ErrorText.Text = "Wybierz nagrodę."; return; }
        if (!int.TryParse(QtyBox.Text, out var qty) || qty < 1) { ErrorText.Text = "Wpisz poprawną ilość."; return; }
        // The long cast keeps the product from overflowing int: a cost of 1500 times a quantity of
        // 2,000,000 gives 3,000,000,000, which is above int's maximum.
        if ((long)reward.PointsCost * qty > _available) { ErrorText.Text = Messages.For("insufficient_points"); return; }
        DialogResult = true;
    }
}
