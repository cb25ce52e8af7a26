/*
 * Runs a dialog that takes a license key, checks it with LicenseAccess.VerifyAsync and, only when
 * the status comes back "active", saves it and closes with DialogResult true. One class serves
 * both the launcher key and the mod key, and access.IsMod picks the title and prompt. The
 * constructor fills the box with any key that access.Read() returns. Verify is the only path that
 * calls Save.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace TorveLio;

sealed class LicenseWindow : Window
{
    readonly LicenseAccess access;
    readonly TextBox license = new() { Margin = new(0, 3, 0, 10) };
    readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 12) };
    readonly Button verify = new() { Content = "Ativar licença", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left };

    public LicenseWindow(LicenseAccess access, Window owner, string? message = null)
    {
        this.access = access;
        Owner = owner; Title = access.IsMod ? "Ativação do Calterex Mod Menu" : "Ativação do TorveLio"; Width = 490;
        SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)FindResource("Surface"); Foreground = (System.Windows.Media.Brush)FindResource("Ink");
        SourceInitialized += (_, _) => MainWindow.ApplyWindowTheme(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        AutomationProperties.SetName(license, "Licença");
        // A stored credential, if there is one, fills the box. Otherwise the box stays empty.
        var saved = access.Read(); if (saved is not null) license.Text = saved.License;
        verify.Click += this.Verify;
        feedback.Text = message ?? (access.IsMod
            ? "Cole a chave do Mod Menu que começa com TM-. A primeira ativação vincula a chave a este PC."
            : "Cole a chave recebida após a compra. A primeira ativação vincula a chave a este PC.");
        Content = new StackPanel { Margin = new(23), Children = { new TextBlock { Text = "Chave da licença" }, license, feedback, verify } };
    }

    async void Verify(object sender, RoutedEventArgs e)
    {
        // The key is trimmed and upper-cased, so " tm-ab12 " becomes "TM-AB12". That same form is
        // both verified and saved.
        var credential = new LicenseCredentials(license.Text.Trim().ToUpperInvariant());
        // Disabling the button stops a second click from starting a parallel check while the first
        // is awaited. The finally block turns it back on after every outcome.
        verify.IsEnabled = false;
        try
        {
            // The catch turns network, I/O, timeout, JSON and cryptographic errors into a retry
            // message. Other exception types are not caught here.
            var result = await this.access.VerifyAsync(credential);
            // DialogResult is set only while the window is visible, because the user may close it
            // during the await, and setting it then would throw.
            if (result.Status == "active") { this.access.Save(credential); if (IsVisible) DialogResult = true; }
            else feedback.Text = result.Error ?? "A licença não pôde ser ativada.";
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or TaskCanceledException or JsonException or CryptographicException)
        { feedback.Text = "Não foi possível falar com o servidor de licenças. Tente novamente."; }
        finally { verify.IsEnabled = true; }
    }
}
