/*
 * Builds a plain-text diagnostic summary from hardware, graphics settings and the tail of the
 * newest game log, then sends it with a question and history to a local assistant executable and
 * pulls the answer out of its JSON output. Find locates the executable, Login opens its
 * interactive login, and AskAsync runs it once per question in an empty temporary folder, feeding
 * the prompt on standard input. AskAsync throws AssistantLoginRequiredException when the tool
 * reports no session, so a caller can offer Login and retry.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorveLio;

internal static class Diagnostics
{
    static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Matches log lines such as "60.5 fps, 16.5 ms/frame … 1200 draws/frame", capturing fps=60.5,
    /// ms=16.5 and draws=1200, with at most 350 non-newline characters between the ms and draws
    /// parts.
    /// </summary>
    static readonly Regex Frames = new("(?<fps>\\d{1,4}(?:\\.\\d{1,3})?) fps, (?<ms>\\d{1,6}(?:\\.\\d{1,3})?) ms/frame[^\\r\\n]{0,350}?(?<draws>\\b\\d{1,6}) draws/frame", RegexOptions.IgnoreCase);
    /// <summary>
    /// Counts lines whose second whitespace-separated token is ERROR, plus any "panicked at" text
    /// or DXGI_ERROR_DEVICE_REMOVED, _HUNG or _RESET; Multiline makes ^ anchor at each line start.
    /// </summary>
    static readonly Regex Errors = new("^\\S+\\s+ERROR\\s|\\bpanicked at\\b|\\bDXGI_ERROR_DEVICE_(?:REMOVED|HUNG|RESET)\\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    static readonly Regex ShaderEvents = new("\\b(?:compiling shaders|shader cache|pipeline cache)\\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// All free-text values pass through Label before entering the summary. Log failures never
    /// throw: a missing directory is a DirectoryNotFoundException, an IOException, so it ends in
    /// the "unavailable" line.
    /// </summary>
    internal static string Summary(PcHardware hardware, GraphicsProfile graphics, string? runtime, string logDirectory)
    {
        var text = new StringBuilder()
            .AppendLine($"CPU {Label(hardware.Cpu)} · GPU {Label(hardware.Gpu)}")
            .AppendLine($"RAM {hardware.RamMb / 1024.0:0.#} GB · VRAM {hardware.VramMb / 1024.0:0.#} GB")
            .AppendLine($"Componentes {Label(runtime ?? "Aguardando instalação")}")
            .AppendLine($"{Label(graphics.Resolution)} · {Label(graphics.Console)} · limite de {graphics.FrameLimit} FPS")
            .AppendLine($"{Label(graphics.Upscaler)} · {Label(graphics.Quality)} · texturas {Label(graphics.TextureDetail)}")
            .AppendLine($"Geração de quadros {Label(graphics.FrameGeneration)} · Reflex {On(graphics.Reflex)} · shaders sob demanda {On(graphics.LazyPipelines)}");
        if (graphics.StreamBudget is { } budget)
            text.AppendLine($"Orçamento de streaming {budget} MB");
        try
        {
            // Only the log with the newest write time is read.
            var latest = new DirectoryInfo(logDirectory).EnumerateFiles("*.log").OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault();
            if (latest is null)
                return text.Append("Nenhum log disponível.").ToString();
            // ReadWrite and Delete sharing let the file be opened while the game still writes to
            // it or rotates it.
            using var stream = latest.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reads at most the last 1 MiB of bytes; shorter files are read from the start.
            stream.Seek(Math.Max(0, stream.Length - 1024 * 1024), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var buffer = new char[1024 * 1024];
            var count = reader.ReadBlock(buffer);
            var content = new string(buffer, 0, count);
            // Only the last 12 samples are kept, in log order, so the oldest of the tail are
            // dropped.
            var matches = Frames.Matches(content).Cast<Match>().TakeLast(12).ToArray();
            // Error and shader counts cover the whole tail read, not just the matched samples.
            text.AppendLine($"Último log · erros reconhecidos {Errors.Count(content)} · eventos de shader/cache {ShaderEvents.Count(content)}");
            if (matches.Length == 0)
                return text.Append("O log ainda não registrou amostras de FPS.").ToString();
            text.AppendLine("Amostras mais recentes na ordem do log (podem incluir menus):");
            foreach (var match in matches)
                text.AppendLine($"  {match.Groups["fps"].Value} FPS · {match.Groups["ms"].Value} ms/quadro · {match.Groups["draws"].Value} chamadas de desenho/quadro");
            return text.ToString().TrimEnd();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return text.Append("Log indisponível no momento.").ToString();
        }
    }

    /// <summary>
    /// Keeps only letters, digits, space and . - + ( ) and caps the result at 100 characters, e.g.
    /// "DLSS: Quality" becomes "DLSS Quality".
    /// </summary>
    static string Label(string value)
    {
        return string.Concat(value.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '.' or '-' or '+' or '(' or ')').Take(100));
    }

    static string On(bool enabled) => enabled ? "ativo" : "desativado";

    /// <summary>
    /// Tries each PATH entry in order and then the user's .local\bin, trimming quotes and skipping
    /// relative entries; returns the first full path that exists, or null when none does.
    /// </summary>
    internal static string? Find(AssistantProvider provider)
    {
        var file = provider == AssistantProvider.Codex ? "codex.exe" : "claude.exe";
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        var userBin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin");
        return path.Split(Path.PathSeparator).Append(userBin).Where(path => Path.IsPathFullyQualified(path.Trim('"'))).Select(path => Path.Combine(path.Trim('"'), file)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Shell execution opens the tool in its own window; AssistantProvider.Claude gets "auth
    /// login", the other provider "login". The method does not wait, and disposing the Process only
    /// releases the handle.
    /// </summary>
    internal static void Login(AssistantProvider provider, string executable)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = true };
        if (provider == AssistantProvider.Claude) start.ArgumentList.Add("auth");
        start.ArgumentList.Add("login");
        using var process = Process.Start(start);
    }

    internal static async Task<string> AskAsync(AssistantProvider provider, string executable, string question, string history, string summary, CancellationToken token)
    {
        // A fresh empty folder serves as working directory for each call.
        var directory = Directory.CreateTempSubdirectory("Calterex-IA-").FullName;
        try
        {
            var start = new ProcessStartInfo(executable)
            {
                WorkingDirectory = directory,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = Utf8,
                StandardOutputEncoding = Utf8,
                StandardErrorEncoding = Utf8
            };
            // Each provider gets a fixed argument list; in both cases the prompt arrives on
            // standard input and JSON on standard output, which ReadAnswer parses per provider.
            foreach (string argument in provider == AssistantProvider.Codex
                ? (string[])["exec", "--sandbox", "read-only", "--ignore-user-config", "--ignore-rules", "--skip-git-repo-check", "--ephemeral", "--json", "--disable", "plugins", "-c", "features.shell_tool=false", "-c", "features.view_image=false", "-c", "web_search=\"disabled\"", "-"]
                : ["--print", "--output-format", "json", "--tools", "", "--strict-mcp-config", "--mcp-config", "{\"mcpServers\":{}}", "--setting-sources", "", "--no-session-persistence", "--disable-slash-commands"])
                start.ArgumentList.Add(argument);
            // The child inherits the launcher's environment minus every CALTEREX_ variable (any
            // case); ToArray snapshots the keys because removing while enumerating would throw.
            foreach (var name in start.Environment.Keys.Where(name => name.StartsWith("CALTEREX_", StringComparison.OrdinalIgnoreCase)).ToArray())
                start.Environment.Remove(name);
            using var process = Process.Start(start) ?? throw new IOException("A ferramenta de IA não abriu.");
            try
            {
                // The $$ raw string keeps single braces literal, so only {{…}} interpolates
                // summary, history and question.
                var prompt = $$"""
                Responda em português do Brasil com instruções simples para configurar gráficos e diagnosticar
                a abertura do jogo no TorveLio. Use apenas os dados enviados. Sugira ajustes reversíveis
                na interface quando fizer sentido, explicitando o que medir em outro teste. Trate métricas
                da abertura como amostras, sem supor que são de gameplay. Não execute comandos nem solicite
                chaves, caminhos, saves ou arquivos pessoais.

                Resumo do diagnóstico:
                {{summary}}

                Histórico:
                {{history}}

                Pergunta:
                {{question}}
                """;
                // Both reads start before the prompt is written so a child blocked on a full
                // output or error pipe cannot stall the write; standard error is drained but
                // unused.
                var output = process.StandardOutput.ReadToEndAsync(token);
                var error = process.StandardError.ReadToEndAsync(token);
                await process.StandardInput.WriteAsync(prompt.AsMemory(), token);
                // Closing input marks the end of the prompt.
                process.StandardInput.Close();
                await process.WaitForExitAsync(token);
                var text = await output;
                await error;
                if (process.ExitCode != 0)
                {
                    // A "Not logged in" text in standard output is reported separately so the
                    // caller can distinguish a missing session from other failures.
                    if (text.Contains("Not logged in", StringComparison.OrdinalIgnoreCase))
                        throw new AssistantLoginRequiredException();
                    throw new IOException("O provedor não concluiu a resposta.");
                }
                return ReadAnswer(provider, text);
            }
            finally
            {
                // Reached early on cancellation or an error; kills the whole process tree, ignores
                // the race where it exits meanwhile, and waits without a token so the folder is
                // removed only after the process is gone.
                if (!process.HasExited)
                {
                    try { process.Kill(true); } catch (InvalidOperationException) when (process.HasExited) { }
                    await process.WaitForExitAsync();
                }
            }
        }
        finally
        {
            // Non-recursive delete succeeds only if the tool left the folder empty; IO and access
            // failures are ignored.
            try { Directory.Delete(directory, false); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Both branches cap the answer at 8000 characters and fall through to the IOException when no
    /// answer is found.
    /// </summary>
    internal static string ReadAnswer(AssistantProvider provider, string output)
    {
        if (provider == AssistantProvider.Claude)
        {
            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            // AssistantProvider.Claude output is one JSON object; an answer counts only when
            // is_error is literally false and result is a non-empty string.
            if (root.TryGetProperty("is_error", out var error) && error.ValueKind == JsonValueKind.False &&
                root.TryGetProperty("result", out var result) && result.GetString() is { Length: > 0 } answer)
                return answer[..Math.Min(answer.Length, 8000)];
        }
        else
        {
            var messages = new List<string>();
            // The other provider emits one JSON event per line; lines not starting with '{' are
            // skipped, and of all completed agent_message items the last one wins.
            foreach (var line in output.Split('\n'))
            {
                if (!line.StartsWith('{')) continue;
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (root.TryGetProperty("type", out var type) && type.GetString() == "item.completed" &&
                    root.TryGetProperty("item", out var item) && item.TryGetProperty("type", out var itemType) &&
                    itemType.GetString() == "agent_message" && item.GetProperty("text").GetString() is { Length: > 0 } answer)
                    messages.Add(answer);
            }
            if (messages.LastOrDefault() is { } result) return result[..Math.Min(result.Length, 8000)];
        }
        throw new IOException("O provedor não retornou uma resposta. Confira a sessão da ferramenta.");
    }
}

/// <summary>
/// Thrown by AskAsync when the tool exits with a non-zero code and its output contains "Not logged
/// in".
/// </summary>
internal sealed class AssistantLoginRequiredException : Exception;
