/*
 * Checks that a ConsoleWindow shows and logs Console output, stops logging when switched off or
 * disposed, and moves a log over 256 KB aside to .bak. The window takes over Console.Out. Because
 * of that, Dispose puts the original writer back and deletes the temp log and its backup after
 * each test.
 */
using System;
using System.IO;
using Seltanex.Updater;
using Xunit;

public class ConsoleWindowTests : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly string _log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");

    public void Dispose()
    {
        Console.SetOut(_console);
        File.Delete(_log);
        File.Delete(_log + ".bak");
    }

    [Fact]
    public void ShowsAndLogsConsoleOutput()
    {
        var window = new ConsoleWindow { LogFileName = _log };

        Console.WriteLine("hello");
        Assert.Contains("hello", window.Text);
        // The log must hold exactly one line: a timestamp, a space, the text and a newline.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d hello\r?\n$", File.ReadAllText(_log));

        window.Clear();
        Assert.Equal("", window.Text);

        window.LogToFile = false;
        Console.WriteLine("not logged");
        Assert.DoesNotContain("not logged", File.ReadAllText(_log));

        window.LogToFile = true;
        window.Dispose();
        // Disposing writes a closing line. After that, console writes no longer reach the log.
        Assert.Contains(" Closing application.", File.ReadAllText(_log));
        Console.WriteLine("after closing");
        Assert.DoesNotContain("after closing", File.ReadAllText(_log));
    }

    [Fact]
    public void RotatesOnlyALogOver256KB()
    {
        File.WriteAllText(_log + ".bak", "older backup");
        // 262145 bytes is one byte over 262144 = 256 × 1024. Creating the window moves this log to
        // .bak whole, replacing the older backup.
        File.WriteAllBytes(_log, new byte[262145]);
        new ConsoleWindow { LogFileName = _log };
        Assert.False(File.Exists(_log));
        Assert.Equal(262145, new FileInfo(_log + ".bak").Length);

        // A log of exactly 256 KB is left in place.
        File.WriteAllBytes(_log, new byte[262144]);
        new ConsoleWindow { LogFileName = _log };
        Assert.True(File.Exists(_log));
    }
}
