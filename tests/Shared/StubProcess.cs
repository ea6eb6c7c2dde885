using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Xunit;

// A stand-in server from stubs/, run under Mono for a test class; what it prints is kept.
public class StubProcess : IDisposable
{
    readonly StringBuilder output = new StringBuilder();
    readonly Process process;

    public StubProcess(string program, string arguments, string ready)
    {
        process = Process.Start(new ProcessStartInfo("mono", program + " " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        });
        process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        WaitFor(ready);
    }

    // Waits up to five seconds for the stand-in to print the text, and fails without it.
    public void WaitFor(string text)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            lock (output) if (output.ToString().Contains(text)) return;
            Assert.True(clock.Elapsed.TotalSeconds < 5, "the stand-in did not print: " + text + "\n" + output);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        process.Kill();
    }
}
