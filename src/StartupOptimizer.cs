/*
 * Lists the current user's startup entries from the Run registry key and the Startup folder, and
 * lets each one be paused or restored. Pausing a registry value first records it in a backup list
 * and then deletes it. Pausing a shortcut first records a generated backup file name and then
 * moves the .lnk into a private folder under home. Restoring puts the value or file back and only
 * then drops its record. The backup list is JSON protected with DPAPI for the current user and
 * written through LauncherStore.WriteAtomic.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TorveLio;

/// <summary>
/// Command and Kind are filled only for registry entries, and BackupName only for paused shortcuts,
/// where it names the moved copy.
/// </summary>
internal sealed record StartupEntry(StartupSource Source, string Name, string? Command = null, RegistryValueKind Kind = RegistryValueKind.Unknown, string? BackupName = null);

internal sealed class StartupChoice
{
    public StartupChoice(StartupEntry entry, bool paused, string? shortcutFile = null)
    {
        Entry = entry;
        Paused = paused;
        // The description is computed once here, which can start a COM shell and read file version
        // data.
        Description = Describe(entry, shortcutFile);
    }

    internal StartupEntry Entry { get; }
    public bool Paused { get; }
    /// <summary>
    /// Shortcut names keep their extension for file operations and drop it for display, so
    /// "Discord.lnk" shows as "Discord".
    /// </summary>
    public string Name => Entry.Source == StartupSource.Shortcut ? Path.GetFileNameWithoutExtension(Entry.Name) : Entry.Name;
    public string Description { get; }
    public string Status => Paused ? "Desativado pelo launcher" : "Entrada de inicialização";
    public bool Selected { get; set; }

    /// <summary>
    /// Special texts cover Edge auto-launch, DS4Windows and an Autodesk-signed GenuineService.exe.
    /// Otherwise the text uses the file description or product name when readable, else the bare
    /// file name of the target.
    /// </summary>
    private static string Describe(StartupEntry entry, string? shortcutFile)
    {
        if (entry.Name.StartsWith("MicrosoftEdgeAutoLaunch", StringComparison.OrdinalIgnoreCase))
            return "O Edge deixa de pré-carregar o navegador por esta entrada ao entrar no Windows.";

        string? target = ResolveTarget(entry, shortcutFile);
        if (string.IsNullOrWhiteSpace(target))
            return "Esta entrada deixa de iniciar o programa ao entrar no Windows. Confira o nome do aplicativo acima.";

        string fallback = Path.GetFileName(target);
        if (fallback.Equals("DS4Windows.exe", StringComparison.OrdinalIgnoreCase))
            return "O DS4Windows deixa de abrir com o Windows. Abra o app manualmente para aplicar seus perfis de controle.";
        // Version data is read only for existing drive-letter paths, so relative names and UNC
        // paths keep the file name.
        if (target.Length >= 3 && target[1] == ':' && File.Exists(target))
        {
            try
            {
                System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(target);
                if (fallback.Equals("GenuineService.exe", StringComparison.OrdinalIgnoreCase)
                    && version.CompanyName?.Contains("Autodesk", StringComparison.OrdinalIgnoreCase) == true)
                    return "Este atalho deixa de iniciar a verificação de licenças Autodesk ao entrar no Windows. Os apps Autodesk podem iniciá-la por outros meios.";
                string? name = version.FileDescription ?? version.ProductName;
                if (name is { Length: > 0 })
                    fallback = name;
            }
            catch (IOException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }
        return fallback + " deixa de abrir por esta entrada ao entrar no Windows. Se precisar dele, abra o aplicativo manualmente.";
    }

    /// <summary>
    /// Registry commands are parsed after environment expansion, taking a leading quoted path or
    /// the text up to the first ".exe" followed by whitespace or end. For example, "C:\Tools\b.exe
    /// /s" yields C:\Tools\b.exe, while a command with neither a quote nor ".exe" yields null.
    /// Shortcuts are resolved through the WScript.Shell COM object's TargetPath.
    /// </summary>
    private static string? ResolveTarget(StartupEntry entry, string? path)
    {
        if (entry.Command != null)
        {
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                Environment.ExpandEnvironmentVariables(entry.Command),
                "^\\s*(?:\"([^\"]+)\"|(.+?\\.exe)(?:\\s|$))",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value : null;
        }
        if (path == null || !File.Exists(path))
            return null;
        object? shell = null;
        object? shortcut = null;
        try
        {
            Type? type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null)
                return null;
            shell = Activator.CreateInstance(type);
            if (shell == null)
                return null;
            dynamic dynamicShell = shell;
            shortcut = dynamicShell.CreateShortcut(path);
            dynamic? dynamicShortcut = shortcut;
            return shortcut == null ? null : (string)dynamicShortcut!.TargetPath;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
        finally
        {
            // Both COM objects are released on every exit path, including the early returns.
            if (shortcut != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
            if (shell != null)
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
        }
    }
}

internal sealed class StartupOptimizer
{
    /// <summary>
    /// Passed as DPAPI entropy to both Protect and Unprotect, so changing it makes existing backup
    /// files unreadable.
    /// </summary>
    private static readonly byte[] Context = Encoding.UTF8.GetBytes("TorveLio-inicializacao-v1");
    private string home;
    private string runPath;
    private string? startupPath;

    public StartupOptimizer(string home, string runPath = @"Software\Microsoft\Windows\CurrentVersion\Run", string? startupPath = null)
    {
        this.home = home;
        this.runPath = runPath;
        this.startupPath = startupPath;
    }

    private string Folder => startupPath ?? Environment.GetFolderPath(Environment.SpecialFolder.Startup);
    private string Backup => Path.Combine(home, "inicializacao.dat");
    private string Shortcuts => Path.Combine(home, "InicializacaoPausada");

    /// <summary>
    /// Skips the unnamed default value, non-string values and reparse-point shortcuts. A backed-up
    /// entry appears as paused only when no live entry matches it on source, name, command and
    /// kind, so an entry that is both live and backed up is listed once as active.
    /// </summary>
    public IReadOnlyList<StartupChoice> List()
    {
        using RegistryKey? current = Registry.CurrentUser.OpenSubKey(runPath);
        List<StartupEntry> active = new();
        if (current != null)
            foreach (string name in current.GetValueNames().Where(name => name.Length > 0))
            {
                StartupEntry? entry = ReadValue(current, name);
                if (entry != null)
                    active.Add(entry);
            }
        if (Directory.Exists(Folder))
            foreach (string file in Directory.EnumerateFiles(Folder, "*.lnk"))
            {
                if (File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint))
                    continue;
                active.Add(new StartupEntry(StartupSource.Shortcut, Path.GetFileName(file)));
            }
        // Paused shortcuts are described from their moved copy in the private folder.
        return active.Select(item => new StartupChoice(item, false, item.Source == StartupSource.Shortcut ? Shortcut(Folder, item.Name) : null))
            .Concat(ReadBackups().Where(item => !active.Any(current => Same(current, item))).Select(item => new StartupChoice(item, true, item.Source == StartupSource.Shortcut && item.BackupName != null ? Shortcut(Shortcuts, item.BackupName) : null)))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Refuses when the backup already holds a different entry with the same source and name
    /// (ignoring case), since both could not be restored. An identical record is reused rather than
    /// added twice.
    /// </summary>
    public void Pause(StartupEntry item)
    {
        List<StartupEntry> saved = ReadBackups();
        StartupEntry? existing = saved.Find(entry => SameName(entry, item));
        if (existing != null && !Same(existing, item))
            throw new IOException("Há outra entrada com esse nome no backup. Restaure-a antes de desativar esta.");

        if (item.Source == StartupSource.Registry)
        {
            using RegistryKey current = Registry.CurrentUser.OpenSubKey(runPath, true)
                ?? throw new IOException("O registro da conta não está disponível.");
            // Re-reads the value so that an entry changed since listing is not deleted.
            if (!Same(ReadValue(current, item.Name), item))
                throw new IOException("A entrada mudou. Atualize a lista e tente novamente.");
            // The record is saved before the value is deleted, so a failure in between leaves the
            // value live plus a stale record rather than losing it.
            if (existing == null)
            {
                saved.Add(item);
                WriteBackups(saved);
            }
            current.DeleteValue(item.Name);
            return;
        }

        string source = Shortcut(Folder, item.Name);
        if (!File.Exists(source) || File.GetAttributes(source).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("O atalho mudou. Atualize a lista e tente novamente.");
        Directory.CreateDirectory(Shortcuts);
        // New copies get a random GUID file name, so two paused shortcuts with the same name never
        // overwrite each other; a reused record keeps its name.
        StartupEntry saveItem = existing ?? (item with { BackupName = Guid.NewGuid().ToString("N") + ".lnk" });
        string savedFile = Shortcut(Shortcuts, saveItem.BackupName!);
        if (File.Exists(savedFile))
            throw new IOException("Já existe uma cópia desse atalho guardada.");
        if (existing == null)
        {
            saved.Add(saveItem);
            WriteBackups(saved);
        }
        // As with registry values, the record is saved before the file moves.
        File.Move(source, savedFile);
    }

    /// <summary>
    /// Looks up the record with full record equality, so item must match a backed-up entry in every
    /// field.
    /// </summary>
    public void Restore(StartupEntry item)
    {
        List<StartupEntry> saved = ReadBackups();
        StartupEntry stored = saved.Find(itemSaved => itemSaved == item)
            ?? throw new IOException("O backup não está mais disponível.");
        if (stored.Source == StartupSource.Registry)
        {
            using RegistryKey current = Registry.CurrentUser.CreateSubKey(runPath);
            // A free name gets the stored value; an identical value already present counts as
            // restored, while a different value throws and keeps the backup.
            if (current.GetValue(stored.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) == null)
                current.SetValue(stored.Name, stored.Command!, stored.Kind);
            else if (!Same(ReadValue(current, stored.Name), stored))
                throw new IOException("Outro aplicativo já usa esse nome na inicialização. A cópia foi preservada.");
        }
        else
        {
            string from = Shortcut(Shortcuts, stored.BackupName!);
            string to = Shortcut(Folder, stored.Name);
            Directory.CreateDirectory(Folder);
            // A missing copy is accepted only when the shortcut is already back in the Startup
            // folder.
            if (File.Exists(from))
                File.Move(from, to);
            else if (!File.Exists(to))
                throw new IOException("O atalho guardado não foi encontrado.");
        }
        // The record is dropped only after the value or file is back.
        saved.Remove(stored);
        WriteBackups(saved);
    }

    private static StartupEntry? ReadValue(RegistryKey key, string name)
    {
        // DoNotExpandEnvironmentNames keeps %VAR% text raw, so ExpandString values are written
        // back unchanged on restore.
        if (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command)
            return null;
        RegistryValueKind kind = key.GetValueKind(name);
        if (kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString))
            return null;
        return new StartupEntry(StartupSource.Registry, name, command, kind);
    }

    /// <summary>
    /// Returns false when left is null.
    /// </summary>
    private static bool SameName(StartupEntry? left, StartupEntry right)
        => left?.Source == right.Source && left.Name.Equals(right.Name, StringComparison.OrdinalIgnoreCase);

    private static bool Same(StartupEntry? left, StartupEntry right)
        => left != null && SameName(left, right) && left.Command == right.Command && left.Kind == right.Kind;

    /// <summary>
    /// Requires an absolute directory and a bare .lnk file name, so names from the backup or folder
    /// cannot point outside it; "..\x.lnk" fails because its file name is "x.lnk".
    /// </summary>
    private static string Shortcut(string directory, string name)
    {
        if (!Path.IsPathFullyQualified(directory) || Path.GetFileName(name) != name || !name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            throw new IOException("O caminho do atalho de inicialização é inválido.");
        return Path.Combine(directory, name);
    }

    private List<StartupEntry> ReadBackups()
    {
        // A missing file means no backups; an unreadable file throws instead of being treated as
        // empty.
        if (!File.Exists(Backup))
            return new List<StartupEntry>();
        byte[] protectedData = Convert.FromBase64String(File.ReadAllText(Backup));
        byte[] plain = ProtectedData.Unprotect(protectedData, Context, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<List<StartupEntry>>(plain) ?? new List<StartupEntry>();
    }

    private void WriteBackups(List<StartupEntry> saved)
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(saved);
        byte[] protectedData = ProtectedData.Protect(plain, Context, DataProtectionScope.CurrentUser);
        LauncherStore.WriteAtomic(Backup, Convert.ToBase64String(protectedData));
    }
}
