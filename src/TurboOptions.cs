/*
 * Loads the bundled option catalogue, checks saved choices against it and writes picture settings
 * into the game's settings file. The page builds one row per catalogue option from the current
 * settings. It filters the rows by the selected group and by search text, and collects the chosen
 * values back per side. ApplyPicture builds a map from the graphics profile and, when advanced is
 * set, overlays the validated options. It passes UpdateIni the map it saved last time, then
 * overwrites that ".calterex" file with the new map. Open must run before the page is used, because
 * every other handler only filters the rows it creates.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TorveLio;

sealed record TurboOption(string Key, string Label, string Group, string[] Choices);

static class TurboOptions
{
    /// <summary>
    /// Loaded once, the first time the class is used. A missing resource throws at that point, and
    /// a null result becomes an empty catalogue.
    /// </summary>
    internal static readonly IReadOnlyList<TurboOption> All = Load();
    static TurboOption[] Load()
    {
        using var stream = typeof(TurboOptions).Assembly.GetManifestResourceStream("TorveLio.TurboOptions.0.5.2.json")
            ?? throw new IOException("Catálogo de opções do Turbo ausente.");
        return JsonSerializer.Deserialize<TurboOption[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
    }
    /// <summary>
    /// True only for the Vodka engine with a tag of at least 0.5.2 after a leading 'v' is removed.
    /// For example, "v0.5.3" passes, while a null runtime or an unparsable tag gives false.
    /// </summary>
    internal static bool IsSupported(RuntimeReceipt? runtime) => runtime?.Engine == EngineChoice.Vodka &&
        Version.TryParse(runtime.Tag.TrimStart('v'), out var version) && version >= new Version(0, 5, 2);
    /// <summary>
    /// Keeps a saved entry only if its key is a catalogue option on the requested side and its
    /// value exactly matches one of that option's choices. Stale keys and unknown values are
    /// dropped.
    /// </summary>
    internal static Dictionary<string, string> Validated(IReadOnlyDictionary<string, string> saved, bool controls) => All
        .Where(option => (option.Group == "Controles") == controls
            && saved.TryGetValue(option.Key, out var value)
            && option.Choices.Contains(value, StringComparer.Ordinal))
        .ToDictionary(option => option.Key, option => saved[option.Key], StringComparer.OrdinalIgnoreCase);

    internal static void ApplyPicture(string path, GraphicsProfile graphics, bool advanced)
    {
        var settings = graphics.GameSettings();
        // Other frame limits leave whatever value GameSettings produced.
        if (graphics.FrameLimit is 20 or 30 or 40 or 60)
            settings["frame_rate"] = graphics.FrameLimit.ToString(CultureInfo.InvariantCulture);
        // 1600x900 is written as 1664x936. Every other resolution keeps the value from
        // GameSettings.
        if (graphics.Resolution == "1600x900") settings["resolution"] = "1664x936";
        settings["hdr"] = graphics.Hdr ? "on" : "off";
        settings["reflex"] = !graphics.Reflex ? "off" : graphics.ReflexBoost ? "boost" : "on";
        settings["texture_detail"] = graphics.TextureDetail switch { "-1" => "1 level down", "-2" => "2 levels down", _ => "full" };
        if (graphics.DisplayMode is "windowed" or "borderless") settings["display_mode"] = graphics.DisplayMode;
        // "game" leaves the key untouched, "0" becomes off, and any other value is passed through
        // as it is.
        if (graphics.Sharpening != "game")
            settings["upscaler_sharpening"] = graphics.Sharpening == "0" ? "off" : graphics.Sharpening;
        // Applied after the fixed keys, so an advanced option overrides a fixed key with the same
        // name.
        if (advanced)
            foreach (var (key, value) in Validated(graphics.TurboOptions, false)) settings[key] = value;
        var snapshotPath = path + ".calterex";
        var snapshot = File.Exists(snapshotPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(snapshotPath)) ?? []
            : new Dictionary<string, string>();
        LauncherStore.UpdateIni(path, settings, snapshot);
        LauncherStore.WriteAtomic(snapshotPath, JsonSerializer.Serialize(settings));
    }
}

public partial class TurboOptionsPage : UserControl
{
    sealed record Choice(string Value, string Label) { public override string ToString() => Label; }
    /// <summary>
    /// The ComboBox's two-way binding writes the user's pick into Value. A null Value means nothing
    /// is selected and nothing is saved.
    /// </summary>
    sealed class OptionRow(TurboOption option, string? value)
    {
        public TurboOption Option { get; } = option;
        public string Key => Option.Key; public string Label => Option.Label; public string? Value { get; set; } = value;
        public IReadOnlyList<Choice> Choices { get; } = option.Choices.Select(choice => new Choice(choice, FormatChoice(option, choice))).ToArray();
    }
    List<OptionRow> rows = [];
    string group = "Imagem";
    internal event RoutedEventHandler? SaveRequested;
    internal event RoutedEventHandler? BackRequested;
    internal Dictionary<string, string> Picture => Read(false);
    internal Dictionary<string, string> Controls => Read(true);
    public TurboOptionsPage() => InitializeComponent();

    internal void Open(LauncherSettings current, bool showControls)
    {
        // Rebuilt on every Open, so unsaved picks from an earlier visit are discarded.
        rows = TurboOptions.All.Select(option =>
        {
            var saved = option.Group == "Controles" ? current.TurboControls : current.Graphics.TurboOptions;
            return new OptionRow(option, saved.GetValueOrDefault(option.Key));
        }).ToList();
        BackButton.Content = showControls ? "Voltar para Teclado e mouse" : "Voltar para Gráficos";
        var category = showControls ? ControlsCategory : PictureCategory;
        // Set before IsChecked because checking an already checked button raises no Checked event,
        // so CategoryChanged would not update the group.
        group = (string)category.Tag;
        category.IsChecked = true;
        SearchBox.Clear();
        ShowOptions();
        AdjustmentScroll.ScrollToTop();
    }

    void CategoryChanged(object sender, RoutedEventArgs e)
    {
        group = (string)((RadioButton)sender).Tag;
        ShowOptions();
        AdjustmentScroll.ScrollToTop();
    }

    void SearchChanged(object sender, TextChangedEventArgs e)
    {
        ShowOptions();
        AdjustmentScroll.ScrollToTop();
    }

    void ShowOptions()
    {
        // An empty query matches every row in the group, since Contains with an empty string is
        // true.
        var query = SearchBox.Text.Trim();
        var visible = rows.Where(row =>
            row.Option.Group == group
            && (row.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase) || row.Key.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        AdjustmentList.ItemsSource = visible;
        EmptyState.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Uses the untrimmed text, so typing only spaces hides the hint while the results stay
        // unfiltered.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ResultCount.Text = visible.Count == 1 ? "1 opção" : $"{visible.Count} opções";
        CategoryHint.Text = group switch
        {
            "Experimental" => "O efeito desses ajustes depende da versão do jogo e do hardware.",
            "Controles" => "Ative os atalhos personalizados em Teclado e mouse para aplicar estes ajustes.",
            _ => "Reconstrução de raios requer NVIDIA DLSS. Densidade e distância maiores aumentam a carga do jogo."
        };
    }

    void SaveClick(object sender, RoutedEventArgs e) => SaveRequested?.Invoke(this, e);

    void BackClick(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, e);

    /// <summary>
    /// Only rows with a chosen value are returned, so an option left blank is absent from the
    /// result rather than empty.
    /// </summary>
    Dictionary<string, string> Read(bool controls) => rows
        .Where(row => (row.Option.Group == "Controles") == controls && !string.IsNullOrEmpty(row.Value))
        .ToDictionary(row => row.Key, row => row.Value!);

    /// <summary>
    /// "0" and "1" become Desligado and Ligado only for Controles options. Any value not listed is
    /// shown as it is.
    /// </summary>
    static string FormatChoice(TurboOption option, string value) => value switch
    {
        "0" or "1" when option.Group == "Controles" => value == "0" ? "Desligado" : "Ligado",
        "off" => "Desligado",
        "on" => "Ligado",
        "auto" => "Automático",
        "low" => "Baixo",
        "medium" => "Médio",
        "high" => "Alto",
        "ultra" => "Ultra",
        "tap" => "Toques repetidos em A",
        "holda" => "Segurar A",
        "click" => "Clicar L3",
        "hold" => "Segurar L3",
        "keys" => "Teclado",
        "xbox" => "Xbox",
        "playstation" => "PlayStation",
        _ => value
    };
}
