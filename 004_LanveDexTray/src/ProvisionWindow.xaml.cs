/*
 * Modal dialog that asks for an administrator password; OK rejects a blank or whitespace-only
 * entry with a warning, otherwise exposes it as AdminPassword and closes with a true result.
 */
using System.Windows;

namespace LanveDex.Tray;

public partial class ProvisionWindow : Window
{
    public string? AdminPassword { get; private set; }

    public ProvisionWindow()
    {
        InitializeComponent();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(AdminPwd.Password))
        {
            MessageBox.Show(this, "Introduza a palavra-passe de administrador.", "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        AdminPassword = AdminPwd.Password;
        DialogResult = true;
        Close();
    }
}
