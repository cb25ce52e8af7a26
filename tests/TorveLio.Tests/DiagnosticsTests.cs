/*
 * The assistant's log summary, its run of the tool, the answers it reads back, and the optional
 * services script's catalogue check.
 */
namespace TorveLio.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// Each xUnit test gets its own fresh temporary folder, deleted with everything in it by
    /// Dispose, so logs and tool scripts from one test never reach another.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("torvelio-").FullName;
    /// <summary>
    /// Sizes are in MB, and the summary is expected to show 16384 and 12288 as "RAM 16 GB · VRAM 12
    /// GB", which is each divided by 1024.
    /// </summary>
    static readonly PcHardware Pc = new("Ryzen 5", "GeForce RTX 3060", 16384, 12288);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SummaryKeepsTheNewestLogsLastSamplesInOrder()
    {
        // Sample i reads "i.5 fps, 16.i ms/frame, … i00 draws/frame" for i from 1 to 14. Only
        // twelve are kept, so samples 1 and 2 drop out. The first kept line therefore comes from i
        // = 3 (3.5 FPS, 16.3 ms, 300 draws) and the last from i = 14.
        var samples = Enumerable.Range(1, 14).Select(i => $"[t] {i}.5 fps, 16.{i} ms/frame, gpu 80% {i}00 draws/frame");
        // The ERROR line and the panic line are expected to count as two recognized errors, and
        // the shader-compiling line as one shader/cache event.
        File.WriteAllLines(Path.Combine(folder, "novo.log"), ["2026-01-01 ERROR falha", "2026-01-01 INFO compiling shaders", .. samples, "thread panicked at main"]);
        File.WriteAllText(Path.Combine(folder, "antigo.log"), "99 fps, 1 ms/frame 1 draws/frame");
        // Backdating this log by a day makes novo.log the newest one. Its "99 fps" sample must
        // then be left out of the summary.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "antigo.log"), DateTime.UtcNow.AddDays(-1));
        var summary = Diagnostics.Summary(Pc, new GraphicsProfile { StreamBudget = 2048 }, "Vodka v0.5.2", folder);
        Assert.Contains("GPU GeForce RTX 3060", summary);
        Assert.Contains("RAM 16 GB · VRAM 12 GB", summary);
        Assert.Contains("Orçamento de streaming 2048 MB", summary);
        Assert.Contains("erros reconhecidos 2 · eventos de shader/cache 1", summary);
        // Only FPS sample lines end with the translated draw-call unit, so this picks out exactly
        // the samples the summary kept.
        var lines = summary.Split(Environment.NewLine).Where(line => line.EndsWith("chamadas de desenho/quadro")).ToArray();
        Assert.Equal(12, lines.Length);
        Assert.StartsWith("  3.5 FPS · 16.3 ms/quadro · 300", lines[0]);
        Assert.StartsWith("  14.5 FPS", lines[^1]);
        Assert.DoesNotContain("99 FPS", summary);
    }

    [Fact]
    public void SummarySaysWhenThereIsNoLogOrNoFolder()
    {
        // The two cases end differently. An existing folder with no logs ends with one sentence,
        // and a folder that does not exist ends with another.
        Assert.EndsWith("Nenhum log disponível.", Diagnostics.Summary(Pc, new GraphicsProfile(), null, folder));
        Assert.EndsWith("Log indisponível no momento.", Diagnostics.Summary(Pc, new GraphicsProfile(), null, Path.Combine(folder, "ausente")));
    }

    /// <summary>
    /// Writes an executable shell script that copies its standard input into the file named by
    /// PROMPT_FILE and then runs the given lines. A test can then check both what AskAsync sent and
    /// how it handles the output. SetUnixFileMode and the shebang make this helper work only on
    /// Unix-like hosts.
    /// </summary>
    string Tool(string script)
    {
        var path = Path.Combine(folder, "ferramenta.sh");
        File.WriteAllText(path, "#!/bin/sh\ncat > \"$PROMPT_FILE\"\n" + script + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The variable is set for the whole test process, and the script started as a child
        // process inherits it.
        Environment.SetEnvironmentVariable("PROMPT_FILE", Path.Combine(folder, "prompt.txt"));
        return path;
    }

    [Fact]
    public async Task AskAsyncSendsThePromptAndReadsTheAnswer()
    {
        // Prints one JSON result line in the shape the Claude reader accepts. Because is_error is
        // false, "result" becomes the answer.
        var tool = Tool("""echo '{"type":"result","is_error":false,"result":"Reduza a resolução."}'""");
        Assert.Equal("Reduza a resolução.", await Diagnostics.AskAsync(AssistantProvider.Claude, tool, "Está travando?", "", "Resumo do PC", CancellationToken.None));
        var prompt = File.ReadAllText(Path.Combine(folder, "prompt.txt"));
        Assert.Contains("Resumo do PC", prompt);
        Assert.Contains("Está travando?", prompt);
    }

    [Fact]
    public async Task AskAsyncAsksForLoginWhenTheToolHasNoSession()
    {
        // A not-logged-in message with exit code 1 must surface as AssistantLoginRequiredException
        // rather than a generic failure, here for the Codex provider.
        var tool = Tool("echo 'Not logged in · Please run /login'\nexit 1");
        await Assert.ThrowsAsync<AssistantLoginRequiredException>(() => Diagnostics.AskAsync(AssistantProvider.Codex, tool, "Oi", "", "", CancellationToken.None));
    }

    [Fact]
    public void ReadAnswerTakesEachProvidersAnswerOrRefuses()
    {
        // Codex output has one event per line. The non-JSON first line and the reasoning item must
        // be skipped, and of the two agent_message items the later one wins.
        var events = """
            aviso
            {"type":"item.completed","item":{"type":"agent_message","text":"primeira"}}
            {"type":"item.completed","item":{"type":"reasoning","text":"pensando"}}
            {"type":"item.completed","item":{"type":"agent_message","text":"última"}}
            """;
        Assert.Equal("última", Diagnostics.ReadAnswer(AssistantProvider.Codex, events));
        Assert.Equal("ok", Diagnostics.ReadAnswer(AssistantProvider.Claude, """{"is_error":false,"result":"ok"}"""));
        // An is_error reply, and a Codex stream with no agent_message, both end in IOException
        // instead of an empty answer.
        Assert.Throws<IOException>(() => Diagnostics.ReadAnswer(AssistantProvider.Claude, """{"is_error":true,"result":"falhou"}"""));
        Assert.Throws<IOException>(() => Diagnostics.ReadAnswer(AssistantProvider.Codex, """{"type":"turn.completed"}"""));
    }

    [Fact]
    public void ServicesScriptRefusesAServiceOutsideTheCatalogue()
    {
        // The service name matches a catalogue entry but the description does not, and the entry
        // is still refused. The check therefore covers the whole entry, not just the name.
        Assert.Throws<InvalidOperationException>(() => OptionalServices.Script([new ServiceInfo("Spooler", "Fila de impressão", "outra descrição")], false));
        // With the catalogue's exact entry, the script names the service in its loop, and passing
        // true sets $restoring.
        var script = OptionalServices.Script([new ServiceInfo("Spooler", "Fila de impressão", "Impressão e descoberta de impressoras ficam indisponíveis até reativar.")], true);
        Assert.Contains("foreach ($name in @('Spooler'))", script);
        Assert.Contains("$restoring = $true", script);
    }
}
