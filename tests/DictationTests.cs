/*
 * Runs the built Dictation program as a child process over a text-file microphone and checks the
 * tab-separated lines it prints and its exit code. Each test writes utterances to a temporary file
 * with Microphone, then Run starts the program, reads its output to the end and can answer any
 * line on its standard input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

public class DictationTests
{
    private static string Microphone(params string[] lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        return path;
    }

    // Starts the program as its parent does, with SPEECH_MICROPHONE naming the given file (unset
    // when null), hands each output line with its input to onLine, and returns the lines and the
    // exit code.
    private static (List<string> Lines, int ExitCode) Run(string microphone, Action<StreamWriter, string> onLine = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Dictation.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Removing the inherited variable first keeps the test runner's own environment from
        // choosing a microphone when null is passed.
        start.Environment.Remove("SPEECH_MICROPHONE");
        if (microphone != null)
        {
            start.Environment["SPEECH_MICROPHONE"] = microphone;
        }
        using var process = Process.Start(start);
        var lines = new List<string>();
        // Reading stops only when the program closes its output, so a program that never exits
        // hangs the test.
        for (string line; (line = process.StandardOutput.ReadLine()) != null;)
        {
            lines.Add(line);
            onLine?.Invoke(process.StandardInput, line);
        }
        process.WaitForExit();
        return (lines, process.ExitCode);
    }

    [Fact]
    public void DictationSessionReportsEventsAndEndsOnAnInputLine()
    {
        // The last, empty line is rejected speech; it is the only utterance without partial lines,
        // and the program reports it as an empty partial.
        var microphone = Microphone("纸和\t纸盒", "卡和\t卡河", "纸和笔\t纸盒笔", "");
        var (lines, exitCode) = Run(microphone, (input, line) =>
        {
            // Only the empty partial is answered, so the session ends after every utterance has
            // been heard.
            if (line == "partial\t")
            {
                input.WriteLine();
            }
        });
        Assert.Equal(new[]
        {
            "ready\t", "partial\t纸", "partial\t纸和", "text\t纸盒", "partial\t卡", "partial\t卡和", "text\t卡和",
            "partial\t纸", "partial\t纸和", "partial\t纸和笔", "text\t纸和笔", "partial\t", "end\t",
        }, lines);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void ClosedInputExitsAtOnceWithoutEnd()
    {
        // Closing input on the first line, the ready line, ends the program before the empty
        // microphone's silence timeout runs out.
        var (lines, exitCode) = Run(Microphone(), (input, line) => input.Close());
        Assert.Equal(new[] { "ready\t" }, lines);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void SilenceEndsAfterTheInitialSilenceTimeout()
    {
        var stopwatch = Stopwatch.StartNew();
        var (lines, exitCode) = Run(Microphone());
        // An empty microphone file makes the engine wait out InitialSilenceTimeout, so at least 15
        // seconds must pass.
        Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(15));
        Assert.Equal(new[] { "ready\t", "end\t" }, lines);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void NoMicrophoneReportsTheMicrophonePhase()
    {
        var (lines, exitCode) = Run(null);
        Assert.Equal(new[] { "error\tmicrophone" }, lines);
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public void MicrophoneFailingWhileRecordingReportsTheMicrophonePhase()
    {
        // A fresh GUID names a file that does not exist, so the read fails after the ready line.
        var (lines, exitCode) = Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        Assert.Equal(new[] { "ready\t", "error\tmicrophone" }, lines);
        Assert.Equal(1, exitCode);
    }
}
