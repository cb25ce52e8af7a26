/*
 * The Optimisation, Assistant and Launcher tabs and the NVIDIA Profile Inspector. Startup entries
 * and optional services are listed with a check box each and reloaded after every change. The
 * assistant sends the question with a summary of the PC, the graphics settings and the runtime's
 * latest log, and offers its tool's login when it has no session. The Launcher tab checks the
 * update channel and restarts into a version that is ready.
 */
using System.IO;
using System.Windows;

namespace TorveLio;

public partial class MainWindow
{
    void ShowTools()
    {
        ShowStartup();
        ShowServices();
        // The provider box starts on the first provider.
        ProviderBox.ItemsSource = Enum.GetValues<AssistantProvider>();
        ProviderBox.SelectedIndex = 0;
        VersionText.Text = "Versão " + updates.VersionLabel;
        // The restart button shows only while an update is pending.
        RestartButton.Visibility = updates.HasPending ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowStartup()
    {
        // On failure the earlier list stays and the error is shown.
        try { StartupList.ItemsSource = new StartupOptimizer(store.Home).List(); }
        catch (Exception error) { StartupText.Text = error.Message; }
    }

    /// <summary>
    /// The flag is the state the chosen rows must be in: pause acts on active rows, restore on
    /// paused ones.
    /// </summary>
    void PauseStartupClick(object sender, RoutedEventArgs e) => ChangeStartup(false, (optimizer, entry) => optimizer.Pause(entry));

    void RestoreStartupClick(object sender, RoutedEventArgs e) => ChangeStartup(true, (optimizer, entry) => optimizer.Restore(entry));

    void ChangeStartup(bool paused, Action<StartupOptimizer, StartupEntry> change)
    {
        var optimizer = new StartupOptimizer(store.Home);
        // Rows that are checked but in the other state are skipped.
        var chosen = (StartupList.ItemsSource as IEnumerable<StartupChoice> ?? []).Where(choice => choice.Selected && choice.Paused == paused).ToList();
        var errors = new List<string>();
        // Each entry is tried on its own, so one failure does not stop the rest; errors carry the
        // entry's name.
        foreach (var choice in chosen)
            try { change(optimizer, choice.Entry); }
            catch (Exception error) { errors.Add(choice.Name + ": " + error.Message); }
        StartupText.Text = chosen.Count == 0 ? (paused ? "Marque as entradas desativadas que deseja restaurar." : "Marque as entradas ativas que deseja desativar.")
            : errors.Count > 0 ? string.Join("\n", errors) : paused ? "Entradas restauradas." : "Entradas desativadas.";
        // Reloaded in every case so the list shows the real state.
        ShowStartup();
    }

    void ShowServices()
    {
        try { ServiceList.ItemsSource = OptionalServices.List(); }
        catch (Exception error) { ServicesText.Text = error.Message; }
    }

    async void DisableServicesClick(object sender, RoutedEventArgs e) => await ChangeServicesAsync(false);

    async void RestoreServicesClick(object sender, RoutedEventArgs e) => await ChangeServicesAsync(true);

    async Task ChangeServicesAsync(bool restore)
    {
        var chosen = (ServiceList.ItemsSource as IEnumerable<ServiceChoice> ?? [])
            .Where(choice => choice.Selected && (restore ? choice.Restorable : !choice.Disabled)).Select(choice => choice.Service).ToList();
        if (chosen.Count == 0)
        {
            ServicesText.Text = restore ? "Marque os serviços desativados pelo launcher que deseja reativar." : "Marque os serviços ativos que deseja desativar.";
            return;
        }
        // Both buttons stay off while the change runs.
        DisableServicesButton.IsEnabled = RestoreServicesButton.IsEnabled = false;
        try
        {
            var failures = await OptionalServices.ChangeAsync(chosen, restore);
            // ChangeAsync returns the number of failures, so 1 of 3 shows "1 de 3 serviços não
            // puderam ser alterados."
            ServicesText.Text = failures == 0 ? (restore ? "Serviços reativados." : "Serviços desativados.") : $"{failures} de {chosen.Count} serviços não puderam ser alterados.";
        }
        catch (Exception error) { ServicesText.Text = error.Message; }
        finally { DisableServicesButton.IsEnabled = RestoreServicesButton.IsEnabled = true; }
        // Reloaded after success or error.
        ShowServices();
    }

    /// <summary>
    /// The cast relies on ShowTools having filled the box with the enum values.
    /// </summary>
    AssistantProvider Provider => (AssistantProvider)ProviderBox.SelectedItem;

    async void AskClick(object sender, RoutedEventArgs e)
    {
        var question = QuestionBox.Text.Trim();
        if (question.Length == 0) { AssistantText.Text = "Escreva sua pergunta."; return; }
        // Find gives null when the tool is not installed.
        if (Diagnostics.Find(Provider) is not { } tool) { AssistantText.Text = $"Instale a ferramenta {Provider} e entre na sua conta para usar o assistente."; return; }
        AskButton.IsEnabled = false;
        // Hidden at each ask and shown again only when the tool needs a login.
        LoginButton.Visibility = Visibility.Collapsed;
        AssistantText.Text = "Consultando o assistente…";
        try
        {
            var receipt = Runtime;
            // Logs come from the runtime's executable folder, or from the library root when
            // nothing is installed.
            var logs = receipt is null ? Installer.Root : Path.GetDirectoryName(Installer.Executable(receipt))!;
            // The summary is built on a worker thread, since it reads the hardware and the log
            // folder.
            var summary = await Task.Run(() => Diagnostics.Summary(PcHardware.Detect(), Settings.Graphics, receipt is null ? null : $"{receipt.Engine} {receipt.Tag}", logs));
            // The history so far goes with the question, before this exchange is added to it.
            var answer = await Diagnostics.AskAsync(Provider, tool, question, HistoryBox.Text, summary, CancellationToken.None);
            HistoryBox.AppendText($"Você: {question}\nAssistente: {answer}\n\n");
            HistoryBox.ScrollToEnd();
            // The question is cleared only on success, so after an error it can be asked again.
            QuestionBox.Clear();
            AssistantText.Text = "";
        }
        catch (AssistantLoginRequiredException)
        {
            AssistantText.Text = "A ferramenta não tem uma sessão ativa. Use Entrar e pergunte de novo.";
            LoginButton.Visibility = Visibility.Visible;
        }
        catch (Exception error) { AssistantText.Text = error.Message; }
        finally { AskButton.IsEnabled = true; }
    }

    void LoginClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only starts the tool's own login; the user finishes it in the tool's window.
            Diagnostics.Login(Provider, Diagnostics.Find(Provider) ?? throw new IOException($"A ferramenta {Provider} não foi encontrada."));
            AssistantText.Text = "Conclua a entrada na janela da ferramenta e pergunte de novo.";
        }
        catch (Exception error) { AssistantText.Text = error.Message; }
    }

    async void InspectorClick(object sender, RoutedEventArgs e)
    {
        InspectorButton.IsEnabled = false;
        try
        {
            var exe = await Installer.InstallInspectorAsync(new Progress<InstallStatus>(status =>
                InspectorText.Text = status.Percent is { } percent ? $"{status.Message} ({percent:0}%)" : status.Message), CancellationToken.None);
            Open(exe);
            InspectorText.Text = "NVIDIA Profile Inspector aberto.";
        }
        catch (Exception error) { InspectorText.Text = error.Message; }
        finally { InspectorButton.IsEnabled = true; }
    }

    async void CheckUpdateClick(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        // Intermediate messages appear as they come, and the final result replaces them.
        try { UpdateText.Text = await updates.CheckAsync(new Progress<string>(message => UpdateText.Text = message), CancellationToken.None); }
        catch (Exception error) { UpdateText.Text = error.Message; }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            // Refreshed even after a failed check.
            RestartButton.Visibility = updates.HasPending ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    void RestartClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The launcher shuts down only when Restart reports success.
            if (updates.Restart()) Application.Current.Shutdown();
            else UpdateText.Text = "O launcher não pôde ser reiniciado.";
        }
        catch (Exception error) { UpdateText.Text = error.Message; }
    }
}
