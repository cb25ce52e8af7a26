/*
 * The Graphics tab and the Turbo options page. Each GraphicsProfile field has a control with the
 * values that GameSettings and ApplyPicture understand; a stored value outside that list is kept
 * as its own choice. Saving marks the graphics as configured. The Turbo page covers the tabs while
 * it is open and returns to the tab that opened it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TorveLio;

public partial class MainWindow
{
    /// <summary>
    /// Value is what the settings store; Label is what the box shows.
    /// </summary>
    sealed record Choice(string Value, string Label);
    /// <summary>
    /// Set by OpenTurbo before the page can raise its save request.
    /// </summary>
    TabItem turboReturn = null!;

    void ShowGraphics()
    {
        var graphics = Settings.Graphics;
        Fill(ConsoleBox, graphics.Console, new("series-s", "Xbox Series S"), new("series-x", "Xbox Series X"));
        Fill(ResolutionBox, graphics.Resolution, new("1280x720", "1280 × 720"), new("1600x900", "1600 × 900"), new("1920x1080", "1920 × 1080"), new("2560x1440", "2560 × 1440"), new("3840x2160", "3840 × 2160"));
        Fill(UpscalerBox, graphics.Upscaler, new("fsr", "AMD FSR"), new("dlss", "NVIDIA DLSS"), new("xess", "Intel XeSS"));
        Fill(QualityBox, graphics.Quality, new("native", "Nativa"), new("quality", "Qualidade"), new("balanced", "Equilibrado"), new("performance", "Desempenho"));
        Fill(FrameGenerationBox, graphics.FrameGeneration, new("off", "Desligada"), new("fsr", "AMD FSR (2x)"), new("xess", "Intel XeSS (2x)"), new("dlss", "NVIDIA DLSS (2x)"), new("dlss3", "NVIDIA DLSS (3x)"), new("dlss4", "NVIDIA DLSS (4x)"));
        // FrameLimit is a number, so it is compared as invariant text, and SaveGraphicsClick
        // parses it back.
        Fill(FrameLimitBox, graphics.FrameLimit.ToString(CultureInfo.InvariantCulture), new("20", "20 FPS"), new("30", "30 FPS"), new("40", "40 FPS"), new("60", "60 FPS"));
        Fill(TextureDetailBox, graphics.TextureDetail, new("default", "Completo"), new("-1", "Um nível abaixo"), new("-2", "Dois níveis abaixo"));
        Fill(DisplayModeBox, graphics.DisplayMode, new("game", "Definido pelo jogo"), new("windowed", "Janela"), new("borderless", "Tela cheia sem bordas"));
        Fill(SharpeningBox, graphics.Sharpening, new("game", "Definida pelo jogo"), new("0", "Desligada"), new("0.25", "Baixa"), new("0.5", "Média"), new("0.75", "Alta"), new("1", "Máxima"));
        // An empty box stands for no budget.
        StreamBudgetBox.Text = graphics.StreamBudget?.ToString(CultureInfo.InvariantCulture) ?? "";
        ReflexBox.IsChecked = graphics.Reflex;
        ReflexBoostBox.IsChecked = graphics.ReflexBoost;
        VsyncBox.IsChecked = graphics.Vsync;
        HdrBox.IsChecked = graphics.Hdr;
        SkipIntroBox.IsChecked = graphics.SkipIntro;
        LazyPipelinesBox.IsChecked = graphics.LazyPipelines;
        OverlayBox.IsChecked = graphics.PerformanceOverlay;
        // Until the graphics are saved once, the window opens on the Graphics tab.
        if (!Settings.GraphicsConfigured) Tabs.SelectedItem = GraphicsTab;
    }

    static void Fill(ComboBox box, string current, params Choice[] choices)
    {
        // With these paths, SelectedValue compares and returns Choice.Value.
        box.DisplayMemberPath = nameof(Choice.Label);
        box.SelectedValuePath = nameof(Choice.Value);
        // A stored value that is not in the list is added at the end with its raw text as label. A
        // frame limit of 144 becomes the choice "144", so saving writes it back unchanged. Because
        // of this every box always has a selection.
        box.ItemsSource = choices.Any(choice => choice.Value == current) ? choices : choices.Append(new(current, current)).ToArray();
        box.SelectedValue = current;
    }

    void SaveGraphicsClick(object sender, RoutedEventArgs e)
    {
        int? budget = null;
        // Blank or spaces only leaves the budget null.
        if (StreamBudgetBox.Text.Trim() is { Length: > 0 } text)
        {
            // NumberStyles.None allows digits only, so "-5", "1,024" or " 5" inside the text are
            // rejected, and so are zero and values above int.MaxValue. The return comes before any
            // field changes.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var megabytes) || megabytes == 0)
            {
                GraphicsText.Text = "Informe o orçamento de streaming em MB ou deixe o campo vazio.";
                return;
            }
            budget = megabytes;
        }
        var graphics = Settings.Graphics;
        // The casts rely on Fill having selected an item in every box.
        graphics.Console = (string)ConsoleBox.SelectedValue;
        graphics.Resolution = (string)ResolutionBox.SelectedValue;
        graphics.Upscaler = (string)UpscalerBox.SelectedValue;
        graphics.Quality = (string)QualityBox.SelectedValue;
        graphics.FrameGeneration = (string)FrameGenerationBox.SelectedValue;
        // Values added by Fill came from int.ToString, so they parse back as well.
        graphics.FrameLimit = int.Parse((string)FrameLimitBox.SelectedValue, CultureInfo.InvariantCulture);
        graphics.TextureDetail = (string)TextureDetailBox.SelectedValue;
        graphics.DisplayMode = (string)DisplayModeBox.SelectedValue;
        graphics.Sharpening = (string)SharpeningBox.SelectedValue;
        graphics.StreamBudget = budget;
        graphics.Reflex = ReflexBox.IsChecked == true;
        graphics.ReflexBoost = ReflexBoostBox.IsChecked == true;
        graphics.Vsync = VsyncBox.IsChecked == true;
        graphics.Hdr = HdrBox.IsChecked == true;
        graphics.SkipIntro = SkipIntroBox.IsChecked == true;
        graphics.LazyPipelines = LazyPipelinesBox.IsChecked == true;
        graphics.PerformanceOverlay = OverlayBox.IsChecked == true;
        // Stops ShowGraphics from jumping to this tab on later starts.
        Settings.GraphicsConfigured = true;
        store.Save();
        GraphicsText.Text = "Configurações salvas. Valem a partir do próximo Jogar.";
    }

    /// <summary>
    /// The Graphics button opens the picture options and the Controls button the control options;
    /// the flag tells the page which.
    /// </summary>
    void PictureTurboClick(object sender, RoutedEventArgs e) => OpenTurbo(GraphicsTab, false);

    void ControlsTurboClick(object sender, RoutedEventArgs e) => OpenTurbo(ControlsTab, true);

    void OpenTurbo(TabItem from, bool controls)
    {
        // Remembered before the tabs are hidden, so CloseTurbo and the saved message go back to
        // this tab.
        turboReturn = from;
        TurboPage.Open(Settings, controls);
        Tabs.Visibility = Visibility.Collapsed;
        TurboPage.Visibility = Visibility.Visible;
    }

    void TurboSaveRequested(object sender, RoutedEventArgs e)
    {
        // The page's Picture and Controls values replace the stored ones, both saved at once.
        Settings.Graphics.TurboOptions = TurboPage.Picture;
        Settings.TurboControls = TurboPage.Controls;
        store.Save();
        (turboReturn == ControlsTab ? ControlsText : GraphicsText).Text = "Ajustes avançados do Turbo salvos.";
        CloseTurbo();
    }

    void CloseTurbo()
    {
        // Undoes OpenTurbo and reselects the tab that opened the page.
        TurboPage.Visibility = Visibility.Collapsed;
        Tabs.Visibility = Visibility.Visible;
        Tabs.SelectedItem = turboReturn;
    }
}
