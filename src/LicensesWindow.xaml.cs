/*
 * Shows the status of the launcher license and the mod license and reports which button the user
 * pressed. The constructor uses three flags to set each card's text and to hide the buy button
 * once a key is active. The mod card is hidden entirely when the mod is unavailable. Every button
 * routes to Choose, which puts the button's Tag in Selection and closes the dialog.
 */
using System.Windows;
using System.Windows.Interop;

namespace TorveLio;

public partial class LicensesWindow : Window
{
    /// <summary>
    /// Holds "buy-launcher", "enter-launcher", "buy-mod" or "enter-mod". It stays null if the
    /// window closes without a button press.
    /// </summary>
    public string? Selection { get; private set; }

    public LicensesWindow(bool launcherActive, bool modAvailable, bool modActive)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => MainWindow.ApplyWindowTheme(new WindowInteropHelper(this).Handle);
        LauncherLicenseStatus.Text = launcherActive
            ? "Chave cadastrada neste PC."
            : "Ative a chave recebida na loja para jogar após o teste grátis.";
        BuyLauncher.Visibility = launcherActive ? Visibility.Collapsed : Visibility.Visible;
        EnterLauncher.Content = launcherActive ? "Gerenciar chave" : "Inserir chave";

        // modAvailable controls only whether the card shows. modActive still fills in the card's
        // contents even when it is hidden.
        ModLicenseCard.Visibility = modAvailable ? Visibility.Visible : Visibility.Collapsed;
        ModLicenseStatus.Text = modActive
            ? "Chave cadastrada neste PC. Abra pelo botão abaixo de Jogar."
            : "Conteúdo opcional para o Calterex Turbo. A chave do Mod Menu é separada.";
        BuyMod.Visibility = modActive ? Visibility.Collapsed : Visibility.Visible;
        EnterMod.Content = modActive ? "Gerenciar chave do mod" : "Inserir chave do mod";
    }

    void Choose(object sender, RoutedEventArgs e)
    {
        Selection = (string)((FrameworkElement)sender).Tag;
        DialogResult = true;
    }
}
