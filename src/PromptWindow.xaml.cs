/*
 * Builds a modal dialog at run time. The constructor adds a label and a text or password box for
 * each field. Ask shows it over the owner. Only when OK has set DialogResult does it read the
 * boxes back, trimmed, in the order they were added.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalleNix;

/// <summary>Modalne okno z komunikatem i polami do wpisania; bez pól służy jako potwierdzenie.</summary>
public sealed partial class PromptWindow : Window
{
    public sealed record Field(string Label, string Value = "", bool Password = false);

    private readonly List<Control> _boxes = new();

    private PromptWindow(string title, string message, Field[] fields)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        foreach (var f in fields)
        {
            FieldsPanel.Children.Add(new TextBlock { Text = f.Label, Margin = new Thickness(0, 12, 0, 4) });
            Control box = f.Password ? new PasswordBox { Password = f.Value } : new TextBox { Text = f.Value };
            FieldsPanel.Children.Add(box);
            _boxes.Add(box);
        }
        // Focus goes to the first box, or to the OK button when there are no fields, so the dialog
        // opens ready for the first input.
        Loaded += (_, _) => (_boxes.Count > 0 ? _boxes[0] : OkButton).Focus();
    }

    /// <summary>Zwraca przycięte wartości pól w ich kolejności albo null, gdy anulowano lub zamknięto.</summary>
    public static string[]? Ask(Window owner, string title, string message, params Field[] fields)
    {
        var w = new PromptWindow(title, message, fields) { Owner = owner };
        if (w.ShowDialog() != true) return null;
        // The TextBox cast holds because the constructor only ever adds a PasswordBox or a TextBox
        // to _boxes.
        return w._boxes.Select(b => (b is PasswordBox p ? p.Password : ((TextBox)b).Text).Trim()).ToArray();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
