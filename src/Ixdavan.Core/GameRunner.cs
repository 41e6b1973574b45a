using System.ComponentModel;
using System.Diagnostics;

namespace Ixdavan.Core;

/// <summary>Процесс игры: запуск, вывод, остановка.</summary>
public sealed class GameRunner
{
    const int MaxLines = 1000;

    readonly Queue<LogLine> _log = new();
    Process? _process;
    volatile bool _running, _stopRequested;

    public bool IsRunning => _running;
    public bool StopRequested => _stopRequested;

    public event Action<LogLine>? Output;
    public event Action<int>? Exited;

    /// <summary>
    /// Arguments go to the process as a list, never through a shell. A detached game is left to
    /// live on its own: its output is not read and no exit is reported.
    /// </summary>
    public void Start(string dir, string exe, IEnumerable<string> args, bool detached,
        string? stdin = null, IReadOnlyDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardInput = stdin != null,
            RedirectStandardOutput = !detached,
            RedirectStandardError = !detached,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;

        lock (_log) _log.Clear();
        _stopRequested = false;
        Process p;
        try { p = Process.Start(psi) ?? throw new LauncherException("Не удалось запустить игру"); }
        catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException)
        {
            throw new LauncherException($"Не удалось запустить игру: {e.Message}", false, e);
        }
        if (stdin != null)
        {
            // The session goes in once, then the stream is closed so the client sees its end.
            try { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
            catch (IOException) { }
        }
        if (detached) { p.Dispose(); return; }

        _process = p;
        _running = true;
        p.OutputDataReceived += (_, e) => { if (e.Data != null) Push(false, e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) Push(true, e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _ = Task.Run(async () =>
        {
            // WaitForExitAsync also waits for both output streams to be read to their end.
            await p.WaitForExitAsync();
            var code = p.ExitCode;
            _running = false;
            p.Dispose();
            Exited?.Invoke(code);
        });
    }

    public void Stop()
    {
        _stopRequested = true;
        try { _process?.Kill(entireProcessTree: true); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
    }

    /// <summary>The current run's newest lines, at most 1000.</summary>
    public IReadOnlyList<LogLine> Snapshot()
    {
        lock (_log) return _log.ToList();
    }

    public void Push(bool isError, string text)
    {
        var line = new LogLine(isError, text);
        lock (_log)
        {
            _log.Enqueue(line);
            while (_log.Count > MaxLines) _log.Dequeue();
        }
        Output?.Invoke(line);
    }
}
