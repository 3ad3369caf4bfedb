/*
 * Dialog for picking a group name, prefilled with the current group (empty when null) and listing
 * the given groups; OK closes it with true and the caller then reads GroupText.
 */
using System.Windows;

namespace ClipPin;

public partial class EditDialog : Window
{
    public string GroupText => GroupCombo.Text;

    internal EditDialog(string group, IEnumerable<string> groups)
    {
        InitializeComponent();
        GroupCombo.ItemsSource = groups;
        GroupCombo.Text = group ?? "";
        Loaded += (_, _) => GroupCombo.Focus();
    }

    private void OnOk(object s, RoutedEventArgs e) => DialogResult = true;
}
