/*
 * The Keyboard and mouse tab. It lists one row per action of the chosen engine and controller
 * scheme with its saved keys or the scheme's default, reports shared keys as they change, takes
 * the next key pressed for a row, imports a Vodka INI file and saves through Normalize. Only keys
 * that differ from the default are stored, so a later scheme change still brings its defaults.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace TorveLio;

public partial class MainWindow
{
    /// <summary>
    /// One row of the bindings list, built from a KeyAction and the key text currently shown for
    /// it. Section, Action and Controller pass through from the KeyAction so the list can bind to
    /// them. Value raises PropertyChanged so the list refreshes and, through the handler added in
    /// ShowBindings, the conflict text is recomputed.
    /// </summary>
    sealed class BindingRow(KeyAction key, string value) : INotifyPropertyChanged
    {
        string current = value;
        public KeyAction Key { get; } = key;
        public string Section => Key.Section;
        public string Action => Key.Action;
        public string Controller => Key.Controller;
        /// <summary>
        /// The event is raised on every assignment, even when the text does not change, so each
        /// import or capture rechecks conflicts.
        /// </summary>
        public string Value { get => current; set { current = value; PropertyChanged?.Invoke(this, new(nameof(Value))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Replaced as a whole by each ShowBindings; SaveControlsClick and ImportControlsClick work on
    /// whatever list is current.
    /// </summary>
    List<BindingRow> bindingRows = [];
    /// <summary>
    /// Set by CaptureClick and cleared by CaptureKey after one key, so only the next key press is
    /// taken.
    /// </summary>
    BindingRow? capturing;
    /// <summary>
    /// Falls back to the stored scheme, passed through SchemeOrDefault, while the box has no
    /// selection.
    /// </summary>
    string Scheme => SchemeBox.SelectedValue as string ?? KeyBindings.SchemeOrDefault(Settings.ControllerScheme);

    void ShowControls()
    {
        CustomControlsBox.IsChecked = Settings.CustomControls;
        SchemeBox.ItemsSource = KeyBindings.Schemes.Select(scheme => new { scheme.Id, scheme.Scheme }).ToArray();
        SchemeBox.SelectedValue = KeyBindings.SchemeOrDefault(Settings.ControllerScheme);
        MouseLookSlider.Value = Settings.MouseLookPercent;
        ShowBindings();
    }

    void ShowBindings()
    {
        // The engine's saved overrides, keyed by action id, or null when none were saved; the
        // engine name is the key, as in SaveControlsClick.
        var saved = Settings.Bindings.GetValueOrDefault(Settings.Engine.ToString());
        // A saved key wins over the action's default. With no engine the list is empty, so there
        // are no rows and no conflicts.
        bindingRows = Settings.Engine == EngineChoice.None ? [] : KeyBindings.Actions(Settings.Engine, Scheme)
            .Select(action => new BindingRow(action, saved?.GetValueOrDefault(action.Id) ?? action.Default)).ToList();
        // Each row gets its own handler, so a change in any one row rechecks every row.
        foreach (var row in bindingRows) row.PropertyChanged += (_, _) => ShowConflicts();
        BindingList.ItemsSource = bindingRows;
        ControlsText.Text = Settings.Engine == EngineChoice.None ? "Escolha o motor na aba Jogar para editar os atalhos." : "";
        ShowConflicts();
    }

    void ShowConflicts()
    {
        var conflicts = KeyBindings.Conflicts(bindingRows.Select(row => (row.Key.Id, row.Action, row.Value)));
        // An empty result clears the text; otherwise each conflict is joined with "; ".
        ConflictsText.Text = conflicts.Count == 0 ? "" : "Teclas em conflito: " + string.Join("; ", conflicts);
    }

    void SchemeChanged(object sender, RoutedEventArgs e) => ShowBindings();

    void CaptureClick(object sender, RoutedEventArgs e)
    {
        capturing = (BindingRow)((FrameworkElement)sender).DataContext;
        // Only the text before the first " · " of the action name is shown.
        ControlsText.Text = "Pressione a tecla para " + capturing.Action.Split(" · ")[0] + ".";
    }

    void CaptureKey(object sender, KeyEventArgs e)
    {
        // With no row waiting, the key is left unhandled for the rest of the window.
        if (capturing is null) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey. The key becomes a
        // virtual-key code and then KeyBindings' name for it, and it replaces the row's whole
        // value.
        capturing.Value = KeyBindings.VirtualKey(KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key));
        capturing = null;
        ControlsText.Text = "";
        // Marked handled so the captured key does not also act on other controls.
        e.Handled = true;
    }

    void SaveControlsClick(object sender, RoutedEventArgs e)
    {
        // Read once so normalizing and the storage key use the same engine.
        var engine = Settings.Engine;
        var saved = new Dictionary<string, string>();
        foreach (var row in bindingRows)
        {
            try
            {
                var value = KeyBindings.Normalize(row.Value, engine);
                // Both sides are normalized, so a value written differently from the default but
                // equal to it is not stored; a row with no stored entry shows the default on the
                // next load.
                if (value != KeyBindings.Normalize(row.Key.Default, engine)) saved[row.Key.Id] = value;
            }
            catch (ArgumentException error)
            {
                // The first invalid row stops the save before any setting is changed or written.
                ControlsText.Text = row.Action.Split(" · ")[0] + ": " + error.Message;
                return;
            }
        }
        // The engine's whole map is replaced, so rows set back to their default lose their earlier
        // override.
        if (engine != EngineChoice.None) Settings.Bindings[engine.ToString()] = saved;
        Settings.CustomControls = CustomControlsBox.IsChecked == true;
        Settings.ControllerScheme = Scheme;
        // Rounded to a whole percent; Math.Round rounds halves to even, so 72.5 becomes 72 and
        // 73.5 becomes 74.
        Settings.MouseLookPercent = (int)Math.Round(MouseLookSlider.Value);
        store.Save();
        // Reloaded so the rows show the stored, normalized values.
        ShowBindings();
        ControlsText.Text = "Atalhos salvos.";
    }

    void ImportControlsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Configuração do Vodka (*.ini)|*.ini|Todos os arquivos|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Returns the bindings keyed by action id and, when the file has one, a mouse-look
            // percent.
            var (bindings, percent) = KeyBindings.ReadVodkaIni(File.ReadAllText(dialog.FileName));
            // Only ids in the current rows are applied; the count in the message covers every
            // binding read. Nothing is stored until Save.
            foreach (var row in bindingRows)
                if (bindings.TryGetValue(row.Key.Id, out var value)) row.Value = value;
            if (percent is { } aim) MouseLookSlider.Value = aim;
            ControlsText.Text = $"{bindings.Count} atalhos lidos. Confira e salve.";
        }
        catch (Exception error) { ControlsText.Text = error.Message; }
    }
}
