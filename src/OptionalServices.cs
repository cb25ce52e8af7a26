/*
 * Lists a fixed catalog of optional Windows services and turns chosen ones off or back on through
 * an elevated PowerShell script. List reads each service's Type and Start values from the registry
 * and checks a backup key to decide whether a disabled service can be restored. Script builds the
 * PowerShell, which saves the original start type before disabling and reapplies it on restore.
 * ChangeAsync runs that script with elevation. List and the script must keep using the same two
 * registry paths.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace TorveLio;

internal static class OptionalServices
{
    /// <summary>
    /// Both paths are relative to HKLM; the script prefixes them with HKLM:\ so it reads the same
    /// keys that List does.
    /// </summary>
    private const string SystemServices = @"SYSTEM\CurrentControlSet\Services";
    private const string Backups = @"SOFTWARE\TorveLio\DisabledServices";
    /// <summary>
    /// Script rejects any definition that does not equal an entry here, so only these services can
    /// be changed.
    /// </summary>
    private static readonly ServiceInfo[] Catalog =
    [
        new("MariaDB","MariaDB","Banco de dados local. Sites e ferramentas ligados a este banco param de conectar até reativar."),
        new("MSSQL$SQLEXPRESS","SQL Server Express","Banco local. Aplicativos que usam esta instância ficam sem acesso até reativar."),
        new("MSSQL$SQLEXPRESS2","SQL Server Express 2","Segunda instância de banco local. Os programas que dependem dela ficam sem acesso."),
        new("MSSQLSERVER","SQL Server","Instância principal do banco local. Programas que usam esta instância ficam sem acesso."),
        new("MSSQLLaunchpad$SQLEXPRESS","SQL Server Launchpad","Execução de scripts externos da instância SQL Express. Essas rotinas ficam indisponíveis."),
        new("SQLBrowser","SQL Server Browser","Permite localizar instâncias SQL automaticamente pela rede. Conexões por nome podem falhar."),
        new("SQLWriter","SQL Server VSS Writer","Permite backups do SQL por instantâneos do Windows. Esses backups ficam indisponíveis."),
        new("MSSQLFDLauncher$SQLEXPRESS","Busca de texto do SQL Express","Indexação e pesquisa de texto completo no SQL Express ficam indisponíveis."),
        new("TeamViewer","TeamViewer","O acesso remoto desassistido deixa de funcionar enquanto o serviço estiver desativado."),
        new("AnyDesk","AnyDesk","O acesso remoto desassistido e funções de serviço do AnyDesk ficam indisponíveis."),
        new("RvControlSvc","Radmin VPN","A VPN e conexões de rede pelo Radmin ficam indisponíveis."),
        new("ClickToRunSvc","Microsoft Office Clique para Executar","Pode impedir abrir ou atualizar aplicativos do Microsoft 365. Mantenha ativo se usa Office."),
        new("ROG Live Service","ASUS ROG Live","Funções de atualização, integração e controle de acessórios ASUS podem parar."),
        new("GameSDK Service","ASUS GameSDK","Integrações do Armoury Crate e ajustes automáticos de periféricos ASUS deixam de funcionar."),
        new("vgc","Riot Vanguard","League of Legends e VALORANT podem deixar de iniciar até reativar o serviço."),
        new("MapsBroker","Mapas offline","Aplicativos deixam de acessar mapas baixados pelo Windows."),
        new("Spooler","Fila de impressão","Impressão e descoberta de impressoras ficam indisponíveis até reativar.")
    ];

    internal static IReadOnlyList<ServiceChoice> List() => List(Registry.LocalMachine, SystemServices, Backups);

    /// <summary>
    /// The parameterless overload passes HKLM and the two path constants; here the hive and paths
    /// are parameters.
    /// </summary>
    internal static IReadOnlyList<ServiceChoice> List(RegistryKey hive, string servicesPath, string backupPath)
    {
        var values = new List<ServiceChoice>();
        foreach (var definition in Catalog)
        {
            using var service = hive.OpenSubKey(servicesPath + "\\" + definition.Name);
            // Type bits 0x10 and 0x20 mark Win32 own-process and shared-process services, so
            // drivers are skipped. Start must be 2 (automatic), 3 (manual) or 4 (disabled). A
            // missing key or a value that is not a DWORD also skips the entry.
            if (service?.GetValue("Type") is not int serviceType || (serviceType & 0x30) == 0 ||
                service.GetValue("Start") is not int start || start is not (2 or 3 or 4)) continue;
            using var saved = hive.OpenSubKey(backupPath + "\\" + definition.Name);
            // A service counts as restorable only when its backup key holds OriginalStart 2 or 3.
            bool restorable = saved?.GetValue("OriginalStart") is int original && original is 2 or 3;
            values.Add(new(definition, start == 4, restorable));
        }
        // Results are sorted by Name, ignoring case under the current culture.
        return [.. values.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    internal static string Script(IEnumerable<ServiceInfo> definitions, bool restore)
    {
        string names = string.Join(",", definitions.Select(item =>
        {
            // Each name is wrapped in single quotes so a dollar sign stays literal in PowerShell,
            // as in MSSQL$SQLEXPRESS. For example, two entries become 'MariaDB','Spooler'.
            if (!Catalog.Contains(item)) throw new InvalidOperationException("Serviço fora da lista do launcher.");
            return "'" + item.Name + "'";
        }));
        // The $$ raw string interpolates only double braces. Each service runs in its own try
        // block, so a failure is counted and the loop moves on. Disabling skips services already
        // at 4, which keeps an existing backup from being overwritten with 4. Restoring changes
        // the start type only while it is 4, then deletes the backup. The exit code is the failure
        // count capped at 255; for example, three services with one missing key exit with 1.
        return $$"""
$ErrorActionPreference = 'Stop'
$restoring = {{(restore ? "$true" : "$false")}}
$errors = 0
foreach ($name in @({{names}})) {
    try {
        $service = 'HKLM:\{{SystemServices}}\' + $name
        $backup = 'HKLM:\{{Backups}}\' + $name
        $current = Get-ItemProperty -LiteralPath $service
        if (($current.Type -band 48) -eq 0 -or $current.Start -notin 2,3,4) { throw 'unsupported service' }
        if ($restoring) {
            $saved = Get-ItemProperty -LiteralPath $backup
            if ($saved.OriginalStart -notin 2,3) { throw 'missing start type' }
            if ($current.Start -eq 4) {
                if ($saved.OriginalStart -eq 3) { Set-Service -Name $name -StartupType Manual }
                elseif ($saved.Delayed -eq 1) {
                    & "$env:SystemRoot\System32\sc.exe" config $name start= delayed-auto | Out-Null
                    if ($LASTEXITCODE -ne 0) { throw 'restore delayed start failed' }
                }
                else { Set-Service -Name $name -StartupType Automatic }
            }
            Remove-Item -LiteralPath $backup
        }
        elseif ($current.Start -ne 4) {
            if (-not (Test-Path -LiteralPath $backup)) { New-Item -Path $backup -Force | Out-Null }
            New-ItemProperty -LiteralPath $backup -Name OriginalStart -Value $current.Start -PropertyType DWord -Force | Out-Null
            New-ItemProperty -LiteralPath $backup -Name Delayed -Value ([int]$current.DelayedAutoStart) -PropertyType DWord -Force | Out-Null
            Set-Service -Name $name -StartupType Disabled
        }
    }
    catch { $errors++ }
}
exit ([Math]::Min($errors,255))
""";
    }

    internal static async Task<int> ChangeAsync(IEnumerable<ServiceInfo> definitions, bool restore)
    {
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(Script(definitions, restore)));
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + encoded
        };
        using var child = System.Diagnostics.Process.Start(start) ?? throw new IOException("O Windows não abriu a solicitação de administrador.");
        await child.WaitForExitAsync();
        // This is the script's failure count, 0 when every service changed.
        return child.ExitCode;
    }
}
