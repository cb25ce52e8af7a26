/*
 * Loads and persists launcher settings as indented JSON in a per-user folder. If the stored file
 * cannot be parsed, it is moved aside and defaults are used. LauncherStore owns the single
 * settings object, and every profile change mutates it and then calls Save, which writes through
 * WriteAtomic. Save profiles live in per-id folders, copied by a walker that refuses reparse
 * points. The store also checks the game folder and magnet links, and merges key/value entries
 * into INI files.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorveLio;

public sealed class GraphicsProfile
{
    public string Console { get; set; } = "series-s";
    public string Resolution { get; set; } = "1920x1080";
    public string Upscaler { get; set; } = "fsr";
    public string Quality { get; set; } = "quality";
    public string FrameGeneration { get; set; } = "off";
    public int FrameLimit { get; set; } = 60;
    public string TextureDetail { get; set; } = "default";
    public bool Reflex { get; set; } = true;
    public bool ReflexBoost { get; set; }
    public bool Vsync { get; set; }
    public bool Hdr { get; set; }
    public bool SkipIntro { get; set; } = true;
    public bool LazyPipelines { get; set; }
    public bool PerformanceOverlay { get; set; }
    public string DisplayMode { get; set; } = "game";
    public string Sharpening { get; set; } = "game";
    public int? StreamBudget { get; set; }
    public Dictionary<string, string> TurboOptions { get; set; } = [];

    internal bool UsesDlssFrames => FrameGeneration is "dlss" or "dlss3" or "dlss4";

    /// <summary>
    /// MemberwiseClone is shallow, so the copy shares the same TurboOptions dictionary with the
    /// original; only the three overridden properties differ.
    /// </summary>
    internal GraphicsProfile ForSafeTurboStartup()
    {
        var copy = (GraphicsProfile)MemberwiseClone();
        copy.SkipIntro = false;
        copy.FrameGeneration = "off";
        copy.LazyPipelines = true;
        return copy;
    }

    public Dictionary<string, string> GameSettings()
    {
        // Only these keys are emitted. For example, FrameGeneration "dlss3" gives frame_generation
        // "3x" and frame_generator "dlss", "xess" gives "2x" and "xess", and "off" gives "off" and
        // "fsr".
        return new()
        {
            ["resolution"] = Resolution,
            ["upscaler"] = Upscaler,
            ["upscaler_mode"] = Quality,
            ["frame_generation"] = FrameGeneration switch { "off" => "off", "dlss3" => "3x", "dlss4" => "4x", _ => "2x" },
            ["frame_generator"] = UsesDlssFrames ? "dlss" : FrameGeneration == "xess" ? "xess" : "fsr",
            ["reflex"] = Reflex ? "on" : "off",
            ["texture_detail"] = TextureDetail
        };
    }
}

public sealed record SaveProfile(Guid Id, string Name)
{
    /// <summary>
    /// Omitted from JSON when false, so older files without the property read back as false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool SafeTurboStartup { get; init; }
    public override string ToString() => Name;
}

/// <summary>
/// Properties absent from launcher.json keep the initializer values below, because deserialization
/// starts from a new instance.
/// </summary>
public sealed class LauncherSettings
{
    public EngineChoice Engine { get; set; }
    public bool GraphicsConfigured { get; set; }
    public bool FpsControllerLayout { get; set; }
    public Guid SelectedProfile { get; set; }
    public string GameDirectory { get; set; } = "";
    public string Magnet { get; set; } = "";
    public string Library { get; set; } = "";
    public bool IncludePreviews { get; set; } = true;
    public bool AutoUpdateComponents { get; set; } = true;
    public GraphicsProfile Graphics { get; set; } = new();
    public bool CustomControls { get; set; } = true;
    public int MouseLookPercent { get; set; } = 100;
    public string ControllerScheme { get; set; } = "";
    public Dictionary<string, string> TurboControls { get; set; } = [];
    public Dictionary<string, Dictionary<string, string>> Bindings { get; set; } = [];
    public List<SaveProfile> Profiles { get; set; } = [];
}

public sealed class LauncherStore
{
    public const string GameExe = "game_scarlett_master.exe";
    public const string TitleId = "7952987A";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public string Home { get; }
    public LauncherSettings Settings { get; }
    /// <summary>
    /// A relative Library value is resolved against the process's current directory each time it is
    /// read.
    /// </summary>
    public string Library => Path.GetFullPath(Settings.Library);
    private string StateFile => Path.Combine(Home, "launcher.json");
    public LauncherStore(string? home = null)
    {
        Home = home ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorveLio");
        Directory.CreateDirectory(Home);
        if (File.Exists(StateFile))
        {
            // A literal null document also yields defaults. A corrupt file is renamed with a UTC
            // tick suffix so it is kept rather than overwritten, and only JsonException is handled
            // here.
            try { Settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(StateFile)) ?? new LauncherSettings(); }
            catch (JsonException) { File.Move(StateFile, StateFile + "." + DateTime.UtcNow.Ticks + ".invalid"); Settings = new LauncherSettings(); }
        }
        else Settings = new LauncherSettings();
        // Order matters: defaults and migration come first, then at least one profile is
        // guaranteed, and then SelectedProfile is repaired so CurrentProfile can always find it.
        // Creating the first profile calls Save, so a new home gets launcher.json immediately.
        if (string.IsNullOrWhiteSpace(Settings.Library)) Settings.Library = Path.Combine(Home, "Biblioteca");
        KeyBindings.Migrate(Settings);
        if (Settings.Profiles.Count == 0) CreateProfile("Padrão");
        if (!Settings.Profiles.Any(p => p.Id == Settings.SelectedProfile)) Settings.SelectedProfile = Settings.Profiles[0].Id;
    }
    public void Save() => WriteAtomic(StateFile, JsonSerializer.Serialize(Settings, JsonOptions));
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public string ProfileDirectory(Guid id) => Path.Combine(Home, "Saves", id.ToString("N"));
    public SaveProfile CurrentProfile => Settings.Profiles.First(p => p.Id == Settings.SelectedProfile);

    /// <summary>
    /// The name is validated before any folder is touched. The profile is added and selected only
    /// after the import copy finishes without throwing.
    /// </summary>
    public SaveProfile CreateProfile(string name, string? importFrom = null)
    {
        var profile = new SaveProfile(Guid.NewGuid(), ValidateName(name));
        var save = Path.Combine(ProfileDirectory(profile.Id), TitleId);
        if (importFrom is null) Directory.CreateDirectory(save);
        else CopySave(FindSaveTitle(importFrom), save);
        Settings.Profiles.Add(profile);
        Settings.SelectedProfile = profile.Id;
        Save();
        return profile;
    }
    public void RenameProfile(Guid id, string name)
    {
        var index = Settings.Profiles.FindIndex(p => p.Id == id);
        if (index < 0) throw new InvalidOperationException("Perfil não encontrado.");
        // Records are immutable, so the entry is replaced with a copy that keeps its Id. Passing
        // id lets a profile keep its own name, for example changing only its letter case.
        Settings.Profiles[index] = Settings.Profiles[index] with { Name = ValidateName(name, id) };
        Save();
    }
    public string ExportProfile(Guid id, string target)
    {
        if (!Settings.Profiles.Any(p => p.Id == id)) throw new InvalidOperationException("Perfil não encontrado.");
        // The folder name is a local timestamp to the second plus the first six hex digits of the
        // id. A second export to the same target within that second therefore hits the exists
        // check below.
        var folder = Path.Combine(Path.GetFullPath(target), $"Calterex-save-{DateTime.Now:yyyyMMdd-HHmmss}-{id.ToString("N")[..6]}");
        // Refuses a target inside the profile's own folder, where the copy would land in the tree
        // being copied.
        if (IsInside(folder, ProfileDirectory(id))) throw new IOException("Escolha outra pasta para a cópia.");
        if (Directory.Exists(folder)) throw new IOException("Uma cópia com esse nome já existe.");
        CopySave(Path.Combine(ProfileDirectory(id), TitleId), Path.Combine(folder, TitleId));
        return folder;
    }
    private string ValidateName(string name, Guid? current = null)
    {
        name = name.Trim();
        // The length is counted after trimming, in UTF-16 code units.
        if (name.Length is < 1 or > 45 || name.Any(char.IsControl)) throw new ArgumentException("Informe um nome de até 45 caracteres.");
        // The duplicate check ignores letter case and skips the profile being renamed.
        if (Settings.Profiles.Any(p => p.Id != current && name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Já existe um perfil com esse nome.");
        return name;
    }
    /// <summary>
    /// The first candidate that contains a saves directory wins: the folder itself, then its
    /// TitleId subfolder, then data/TitleId.
    /// </summary>
    public static string FindSaveTitle(string folder)
    {
        folder = Path.GetFullPath(folder);
        foreach (var candidate in new[] { folder, Path.Combine(folder, TitleId), Path.Combine(folder, "data", TitleId) })
            if (Directory.Exists(Path.Combine(candidate, "saves"))) return candidate;
        throw new DirectoryNotFoundException("Escolha uma pasta com saves, 7952987A ou data/7952987A.");
    }
    /// <summary>
    /// Only saves, storage and settings.ini are copied, and any that are absent are skipped.
    /// File.Copy does not overwrite, so it throws if a destination file already exists.
    /// </summary>
    private static void CopySave(string source, string destination)
    {
        EnsureRegular(source);
        Directory.CreateDirectory(destination);
        foreach (var child in new[] { "saves", "storage" })
        {
            var src = Path.Combine(source, child);
            if (Directory.Exists(src)) CopyTree(src, Path.Combine(destination, child));
        }
        var settings = Path.Combine(source, "settings.ini");
        if (File.Exists(settings)) { EnsureRegular(settings); File.Copy(settings, Path.Combine(destination, "settings.ini")); }
    }
    /// <summary>
    /// Each file and directory is checked for a reparse point before it is copied or entered, so
    /// links are never followed during recursion.
    /// </summary>
    private static void CopyTree(string source, string target)
    {
        EnsureRegular(source);
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source)) { EnsureRegular(file); File.Copy(file, Path.Combine(target, Path.GetFileName(file))); }
        foreach (var directory in Directory.EnumerateDirectories(source)) CopyTree(directory, Path.Combine(target, Path.GetFileName(directory)));
    }
    private static void EnsureRegular(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("O perfil contém um link de pasta ou arquivo. Selecione uma cópia local regular.");
    }
    public static string GameFile(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Selecione a pasta do jogo.");
        var path = Path.Combine(Path.GetFullPath(folder.Trim()), GameExe);
        if (!File.Exists(path)) throw new FileNotFoundException($"A pasta precisa conter {GameExe}.", path);
        return path;
    }
    public static Uri ParseMagnet(string input)
    {
        input = input.Trim();
        // Accepts at most 12000 characters, with no whitespace and an absolute magnet URI. It also
        // needs an xt parameter holding a btih hash of 40 hex or 32 base32 characters, or a 64-hex
        // btmh hash after the 1220 prefix. The value must end at an ampersand or at the end of the
        // string.
        if (input.Length > 12000 || input.Any(char.IsWhiteSpace) || !Uri.TryCreate(input, UriKind.Absolute, out var uri) || uri.Scheme != "magnet" ||
            !input.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(input, @"[?&]xt=urn:(?:btih:(?:[A-Fa-f0-9]{40}|[A-Za-z2-7]{32})|btmh:1220[A-Fa-f0-9]{64})(?:&|$)", RegexOptions.IgnoreCase))
            throw new ArgumentException("Cole um link magnet válido com o identificador do torrent.");
        return uri;
    }
    public static bool IsInside(string candidate, string folder)
    {
        var child = Path.GetFullPath(candidate);
        // The appended separator stops C:\Saves2 from counting as inside C:\Saves. A candidate
        // equal to folder itself returns false.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return child.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
    public static void WriteAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the same folder, and the move replaces the target in one
        // step. finally removes the temporary file if writing or moving threw.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, content, new UTF8Encoding(false)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Keys are matched case-insensitively and without regard to INI sections. The first line for a
    /// key in values becomes "key = value", and later lines for that key are dropped. Lines for
    /// other keys are kept verbatim, unless previous lists the key and the line's value, taken
    /// before any ; or # comment, equals that previous value, in which case the line is removed.
    /// For example, with previous vsync=on, "vsync = on ; x" is removed but "vsync = off" is kept.
    /// </summary>
    public static void UpdateIni(string path, Dictionary<string, string> values, IReadOnlyDictionary<string, string>? previous = null)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var updater = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        var lines = File.Exists(path) ? File.ReadAllLines(path) : [];
        var next = new List<string>();
        foreach (var line in lines)
        {
            var trimmed = line.TrimStart();
            var equals = trimmed.IndexOf('=');
            var name = equals > 0 ? trimmed[..equals].Trim() : "";
            if (!updater.TryGetValue(name, out var value))
            {
                if (previous is null || !previous.TryGetValue(name, out var oldValue) || !string.Equals(trimmed[(equals + 1)..].Split([';', '#'])[0].Trim(), oldValue, StringComparison.OrdinalIgnoreCase))
                    next.Add(line);
                continue;
            }
            if (seen.Add(name)) next.Add(name + " = " + value);
        }
        // Keys never seen in the file are appended in the dictionary's enumeration order.
        next.AddRange(values.Where(pair => !seen.Contains(pair.Key)).Select(pair => pair.Key + " = " + pair.Value));
        WriteAtomic(path, string.Join(Environment.NewLine, next) + Environment.NewLine);
    }
}
