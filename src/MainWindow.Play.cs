/*
 * The Play tab: components, the game folder and magnet link, save profiles, licences, Play and the
 * Mod Menu. Play passes the licence key, or else a trial lease, installs or checks the runtime,
 * writes the picture, settings and bindings files into the runtime's folder, then starts the
 * runtime on the current profile and the game file. A GameCaption follows the game's window until
 * it exits, and a trial's Stop token ends the game when the lease runs out. Every error message
 * ends in the tab's text.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace TorveLio;

public partial class MainWindow
{
    /// <summary>
    /// Nvidia when nothing is selected.
    /// </summary>
    GpuVendor Vendor => VendorBox.SelectedItem is GpuVendor vendor ? vendor : GpuVendor.Nvidia;
    /// <summary>
    /// A new installer on each use, so a changed library folder applies at once.
    /// </summary>
    RuntimeInstaller Installer => new(store.Library);
    /// <summary>
    /// The installed receipt for the current engine and GPU vendor, or null when none.
    /// </summary>
    RuntimeReceipt? Runtime => Installer.Current(Settings.Engine, Vendor);

    void ShowPlay()
    {
        // None is not offered, so a saved None leaves the box without a selection.
        EngineBox.ItemsSource = new[] { EngineChoice.Vodka, EngineChoice.LarpCity };
        EngineBox.SelectedItem = Settings.Engine;
        // The GPU is not stored: each start presets it from the adapter that Windows reports.
        var gpu = PcHardware.Detect().Gpu;
        VendorBox.ItemsSource = Enum.GetValues<GpuVendor>();
        // Matched by substring in the adapter name, AMD first: "AMD Radeon RX 7800" gives Amd,
        // "Intel(R) UHD Graphics" gives Intel, anything else Nvidia.
        VendorBox.SelectedItem = gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) || gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd
            : gpu.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel : GpuVendor.Nvidia;
        LibraryBox.Text = store.Library;
        PreviewsBox.IsChecked = Settings.IncludePreviews;
        AutoUpdateBox.IsChecked = Settings.AutoUpdateComponents;
        GameDirectoryBox.Text = Settings.GameDirectory;
        MagnetBox.Text = Settings.Magnet;
        ShowProfiles();
        ShowRuntimeChoices();
    }

    void EngineChanged(object sender, RoutedEventArgs e)
    {
        // Skips a selection equal to the saved engine, such as the one ShowPlay sets.
        if (EngineBox.SelectedItem is not EngineChoice engine || engine == Settings.Engine) return;
        Settings.Engine = engine;
        store.Save();
        // The bindings and the runtime buttons both depend on the engine.
        ShowBindings();
        ShowRuntimeChoices();
    }

    void VendorChanged(object sender, RoutedEventArgs e) => ShowRuntimeChoices();

    void LibraryClick(object sender, RoutedEventArgs e)
    {
        if (PickFolder() is not { } folder) return;
        Settings.Library = folder;
        store.Save();
        // Shows the library as read back from the store, not the picked text.
        LibraryBox.Text = store.Library;
        ShowRuntimeChoices();
    }

    void ComponentOptionClick(object sender, RoutedEventArgs e)
    {
        Settings.IncludePreviews = PreviewsBox.IsChecked == true;
        Settings.AutoUpdateComponents = AutoUpdateBox.IsChecked == true;
        store.Save();
    }

    async void InstallClick(object sender, RoutedEventArgs e)
    {
        // Disabled so a second install cannot start while one runs. The finally re-enables it and
        // refreshes the runtime buttons, since a new receipt can change Turbo support.
        InstallButton.IsEnabled = false;
        try
        {
            var receipt = await InstallLatestAsync(Installer);
            InstallText.Text = $"{receipt.Engine} {receipt.Tag} pronto para jogar.";
        }
        catch (Exception error) { InstallText.Text = error.Message; }
        finally { InstallButton.IsEnabled = true; ShowRuntimeChoices(); }
    }

    async Task<RuntimeReceipt> InstallLatestAsync(RuntimeInstaller installer)
    {
        var offer = await installer.LatestAsync(Settings.Engine, Vendor, Settings.IncludePreviews, CancellationToken.None);
        // Progress is made on the UI thread, so ShowInstall runs there and can set controls.
        return await installer.InstallAsync(offer, new Progress<InstallStatus>(ShowInstall), CancellationToken.None);
    }

    void ShowInstall(InstallStatus status)
    {
        InstallText.Text = status.Message;
        // A status with no percent turns the bar indeterminate.
        InstallProgress.IsIndeterminate = status.Percent is null;
        InstallProgress.Value = status.Percent ?? 0;
    }

    void GameDirectoryClick(object sender, RoutedEventArgs e)
    {
        if (PickFolder() is not { } folder) return;
        try
        {
            // Called only to check the folder; it throws when the game is not found, leaving the
            // settings unchanged.
            LauncherStore.GameFile(folder);
            Settings.GameDirectory = folder;
            store.Save();
            GameDirectoryBox.Text = folder;
            GameText.Text = "Jogo encontrado.";
        }
        catch (Exception error) { GameText.Text = error.Message; }
    }

    void MagnetClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Validated before storing; opening it through the shell hands it to whatever program
            // handles magnet links.
            var magnet = LauncherStore.ParseMagnet(MagnetBox.Text);
            Settings.Magnet = magnet.OriginalString;
            store.Save();
            Open(magnet.OriginalString);
            GameText.Text = "Link enviado ao cliente de torrent.";
        }
        catch (Exception error) { GameText.Text = error.Message; }
    }

    void ShowProfiles()
    {
        // A fresh list each time, so the box sees renamed or added profiles.
        ProfileBox.ItemsSource = Settings.Profiles.ToList();
        ProfileBox.SelectedItem = store.CurrentProfile;
        ProfileName.Text = store.CurrentProfile.Name;
        SafeTurboBox.IsChecked = store.CurrentProfile.SafeTurboStartup;
    }

    void ProfileChanged(object sender, RoutedEventArgs e)
    {
        // Ignores the selection that ShowProfiles itself makes.
        if (ProfileBox.SelectedItem is not SaveProfile profile || profile.Id == Settings.SelectedProfile) return;
        Settings.SelectedProfile = profile.Id;
        store.Save();
        ShowProfiles();
    }

    void NewProfileClick(object sender, RoutedEventArgs e) => ChangeProfile(() => store.CreateProfile(ProfileName.Text), "Perfil criado.");

    void ImportProfileClick(object sender, RoutedEventArgs e)
    {
        if (PickFolder() is { } folder) ChangeProfile(() => store.CreateProfile(ProfileName.Text, folder), "Saves importados para um novo perfil.");
    }

    void RenameProfileClick(object sender, RoutedEventArgs e) => ChangeProfile(() => store.RenameProfile(Settings.SelectedProfile, ProfileName.Text), "Perfil renomeado.");

    void ExportProfileClick(object sender, RoutedEventArgs e)
    {
        // The message is null because the change sets the text with the path the export returns.
        if (PickFolder() is { } target) ChangeProfile(() => ProfileText.Text = "Cópia salva em " + store.ExportProfile(Settings.SelectedProfile, target), null);
    }

    /// <summary>
    /// Profiles are records, so the entry is replaced through with. If the selected id is not
    /// found, the index of -1 throws and ChangeProfile shows the error. The message is chosen from
    /// the box's new state when the click arrives.
    /// </summary>
    void SafeTurboClick(object sender, RoutedEventArgs e) => ChangeProfile(() =>
    {
        var index = Settings.Profiles.FindIndex(profile => profile.Id == Settings.SelectedProfile);
        Settings.Profiles[index] = Settings.Profiles[index] with { SafeTurboStartup = SafeTurboBox.IsChecked == true };
        store.Save();
    }, SafeTurboBox.IsChecked == true ? "O Turbo abrirá este perfil no modo seguro." : "Início seguro desligado.");

    /// <summary>
    /// Runs a profile change and shows its message or error. ShowProfiles runs in every case, so
    /// the controls show what the store now holds.
    /// </summary>
    void ChangeProfile(Action change, string? message)
    {
        try
        {
            change();
            if (message is not null) ProfileText.Text = message;
        }
        catch (Exception error) { ProfileText.Text = error.Message; }
        ShowProfiles();
    }

    /// <summary>
    /// The Turbo options and the Mod Menu are offered only for a runtime that supports them, and
    /// the NVIDIA Profile Inspector only for NVIDIA.
    /// </summary>
    void ShowRuntimeChoices()
    {
        // Support depends on the receipt installed for the current engine and vendor.
        var supported = TurboOptions.IsSupported(Runtime);
        PictureTurboButton.Visibility = ControlsTurboButton.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
        InspectorPanel.Visibility = Vendor == GpuVendor.Nvidia ? Visibility.Visible : Visibility.Collapsed;
        // The Mod Menu also needs a stored mod key; it is not checked with the server here.
        ModMenuButton.Visibility = supported && new LicenseAccess(store.Home, mod: true).Read() is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    void LicensesClick(object sender, RoutedEventArgs e)
    {
        var launcher = new LicenseAccess(store.Home);
        var mod = new LicenseAccess(store.Home, mod: true);
        // The dialog is told which keys are stored and whether the runtime supports Turbo.
        var choice = new LicensesWindow(launcher.Read() is not null, TurboOptions.IsSupported(Runtime), mod.Read() is not null) { Owner = this };
        try
        {
            if (choice.ShowDialog() != true) return;
            // Buy choices open the purchase page on the licence server; any other choice opens the
            // key window for the mod or the launcher.
            if (choice.Selection is "buy-launcher" or "buy-mod")
                Open(new Uri(LicenseAccess.Endpoint(), choice.Selection == "buy-mod" ? "/comprar?produto=mod" : "/comprar?produto=launcher").AbsoluteUri);
            else new LicenseWindow(choice.Selection == "enter-mod" ? mod : launcher, this).ShowDialog();
        }
        catch (Exception error) { PlayText.Text = error.Message; }
        finally { ShowRuntimeChoices(); }
    }

    async void PlayClick(object sender, RoutedEventArgs e) => await PlayAsync(false);

    async void ModMenuClick(object sender, RoutedEventArgs e) => await PlayAsync(true);

    async Task PlayAsync(bool modMenu)
    {
        // Both buttons stay disabled until the game ends or the attempt fails.
        PlayButton.IsEnabled = ModMenuButton.IsEnabled = false;
        PlayText.Text = "";
        TrialSession? trial = null;
        try
        {
            // The Mod Menu needs an active mod licence first, then a launcher licence or a trial
            // like a normal Play.
            if (modMenu && !await LicensedAsync(new LicenseAccess(store.Home, mod: true))) return;
            var access = new LicenseAccess(store.Home);
            // No stored key falls back to a trial; a stored key that is not active stops here
            // instead.
            if (access.Read() is not null) { if (!await LicensedAsync(access)) return; }
            else if ((trial = await StartTrialAsync(access)) is null) return;

            var installer = Installer;
            RuntimeReceipt? receipt;
            // With auto-update each Play installs the latest component; otherwise the installed
            // one is verified. Either way, receipt is null only when nothing is installed.
            if (Settings.AutoUpdateComponents) receipt = await InstallLatestAsync(installer);
            else if ((receipt = installer.Current(Settings.Engine, Vendor)) is not null) await installer.VerifyAsync(receipt, CancellationToken.None);
            if (receipt is null) { PlayText.Text = "Nenhum componente instalado. Use Baixar e instalar."; return; }

            var exe = installer.Executable(receipt);
            var folder = Path.GetDirectoryName(exe)!;
            var supported = TurboOptions.IsSupported(receipt);
            var profile = store.CurrentProfile;
            // The safe-start graphics are used for this run only; Settings.Graphics keeps the
            // user's values.
            var graphics = profile.SafeTurboStartup ? Settings.Graphics.ForSafeTurboStartup() : Settings.Graphics;
            var ini = Path.Combine(folder, "settings.ini");
            // The picture options are applied first; the keys below are then updated in the same
            // file.
            TurboOptions.ApplyPicture(ini, graphics, supported);
            // A null budget is written as "auto".
            LauncherStore.UpdateIni(ini, new()
            {
                ["console"] = graphics.Console,
                ["vsync"] = graphics.Vsync ? "on" : "off",
                ["skip_intro"] = graphics.SkipIntro ? "on" : "off",
                ["lazy_pipelines"] = graphics.LazyPipelines ? "on" : "off",
                ["performance_overlay"] = graphics.PerformanceOverlay ? "on" : "off",
                ["stream_budget"] = graphics.StreamBudget?.ToString() ?? "auto"
            });
            var bindings = Path.Combine(folder, "bindings.ini");
            // Written only with custom controls on, and the Turbo controls only for a supported
            // runtime; otherwise the file is deleted so an old one is not read. Deleting a missing
            // file does nothing.
            if (Settings.CustomControls)
                LauncherStore.WriteAtomic(bindings, KeyBindings.Build(receipt.Engine, Settings.Bindings.GetValueOrDefault(receipt.Engine.ToString()) ?? [],
                    Settings.MouseLookPercent, Settings.ControllerScheme, supported ? Settings.TurboControls : null));
            else File.Delete(bindings);

            // Without the shell, ArgumentList quotes each argument and Process.Start returns the
            // game's process.
            var start = new ProcessStartInfo(exe) { WorkingDirectory = folder, UseShellExecute = false };
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(store.ProfileDirectory(profile.Id));
            if (modMenu) start.ArgumentList.Add("--mod-menu");
            // The game file goes last; GameFile throws when the folder has no game, before
            // anything starts.
            start.ArgumentList.Add(LauncherStore.GameFile(Settings.GameDirectory));
            using var game = Process.Start(start) ?? throw new IOException("O motor não abriu.");
            PlayText.Text = "Jogo em execução.";
            // A trial's Stop token ends the game when the lease runs out; a licensed run waits for
            // exit only.
            await FollowAsync(game, profile.Name, trial?.Stop ?? CancellationToken.None);
            PlayText.Text = "Jogo encerrado.";
        }
        catch (Exception error) { PlayText.Text = error.Message; }
        finally
        {
            // The trial is disposed on every path, then its result is added on a new line. A final
            // status of 5,400,000 ms shows as 1:30:00.
            if (trial is not null)
            {
                await trial.DisposeAsync();
                PlayText.Text += (PlayText.Text.Length > 0 ? "\n" : "") + (trial.Exhausted || trial.FinalStatus is { RemainingMs: 0 } ? "O tempo do teste gratuito acabou. Ative uma chave para continuar."
                    : trial.FinalStatus is { } final ? $"Tempo restante do teste gratuito: {TimeSpan.FromMilliseconds(final.RemainingMs):h\\:mm\\:ss}."
                    : "O teste gratuito não confirmou o tempo restante.");
            }
            // Also runs after the early returns above.
            PlayButton.IsEnabled = ModMenuButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A missing key, or one that the server does not call active, opens the licence window with
    /// the server's error.
    /// </summary>
    async Task<bool> LicensedAsync(LicenseAccess access)
    {
        var key = access.Read();
        // Null when no key is stored, so that case also opens the window.
        var result = key is null ? null : await access.VerifyAsync(key);
        if (result?.Status == "active") return true;
        // The window is modal, and false is returned even if a key is entered there, so Play must
        // be pressed again.
        new LicenseWindow(access, this, result?.Error).ShowDialog();
        ShowRuntimeChoices();
        return false;
    }

    async Task<TrialSession?> StartTrialAsync(LicenseAccess access)
    {
        var trial = new TrialAccess();
        var id = Guid.NewGuid();
        // Taken before the request so the elapsed time given to the session covers the round trip.
        var sent = Stopwatch.GetTimestamp();
        var reply = await trial.RequestAsync("start", id, CancellationToken.None);
        if (reply.Status == "granted") return new TrialSession(trial, id, reply, Stopwatch.GetElapsedTime(sent));
        // An expired trial opens the key window; in_use and any other status only set the message.
        if (reply.Status == "expired") new LicenseWindow(access, this, "O teste gratuito terminou. Ative a chave recebida na loja para jogar.").ShowDialog();
        else PlayText.Text = reply.Status == "in_use" ? "O teste gratuito já está em uso em outra sessão." : "O teste gratuito não está disponível agora. Tente novamente.";
        return null;
    }

    /// <summary>
    /// Places the caption over the game's window until the game exits; a cancelled stop token
    /// closes the game.
    /// </summary>
    async Task FollowAsync(Process game, string title, CancellationToken stop)
    {
        // Made once the game has a main window, and bound to the first handle seen.
        GameCaption? caption = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // Refresh drops the cached process data, so HasExited and MainWindowHandle are read anew
        // every 200 ms.
        timer.Tick += (_, _) =>
        {
            game.Refresh();
            if (game.HasExited || game.MainWindowHandle == IntPtr.Zero) return;
            caption ??= new GameCaption(game.MainWindowHandle, "TorveLio · " + title);
            caption.Position();
        };
        timer.Start();
        // Only a cancellation of the stop token is caught; the game's whole process tree is then
        // killed and awaited without a token.
        try { await game.WaitForExitAsync(stop); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            game.Kill(entireProcessTree: true);
            await game.WaitForExitAsync();
        }
        finally
        {
            // Runs on exit, stop and error alike, so no caption outlives the game.
            timer.Stop();
            caption?.Close();
        }
    }

    string? PickFolder()
    {
        var dialog = new OpenFolderDialog();
        // Null when the dialog is cancelled.
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// The shell opens links, magnet links and executables; the returned process, which may be
    /// null, is disposed at once.
    /// </summary>
    static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
