using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The programs share the loopback port of the local service, the desktop and static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Support
{
    internal static readonly string Out = FindOut();

    static string FindOut()
    {
        for (var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "out", "7zr.exe"))) return Path.Combine(directory.FullName, "out");
        throw new DirectoryNotFoundException("out/ not built");
    }

    internal static string Folder()
    {
        string path = Path.Combine(Path.GetTempPath(), "pelraren-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A made-up game folder: SkyrimSE.exe and Data/ with the given files.</summary>
    internal static string Game(string parent, string name, params string[] dataFiles)
    {
        string game = Path.Combine(parent, name);
        Directory.CreateDirectory(Path.Combine(game, "Data"));
        File.WriteAllText(Path.Combine(game, "SkyrimSE.exe"), "exe");
        foreach (string file in dataFiles) Write(Path.Combine(game, "Data", file), file);
        return game;
    }

    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>A zip whose entries each hold their own name.</summary>
    internal static string Zip(string path, params string[] entries)
    {
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
            foreach (string entry in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
        return path;
    }

    internal static string Quote(string value) { return "\"" + value + "\""; }

    /// <summary>Starts a program of out/ (or another folder) under Mono.</summary>
    internal static Process Start(string exe, string workingDirectory, IDictionary<string, string> environment, params string[] args)
    {
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(Quote)))
        {
            UseShellExecute = false,
            WorkingDirectory = workingDirectory,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        if (environment != null) foreach (var item in environment) info.EnvironmentVariables[item.Key] = item.Value;
        var process = Process.Start(info);
        process.ErrorDataReceived += delegate { };
        process.OutputDataReceived += delegate { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        return process;
    }

    internal static int Run(string exe, params string[] args)
    {
        using (var process = Start(Path.Combine(Out, exe), Folder(), null, args))
        {
            Assert.True(process.WaitForExit(60000), exe + " did not end");
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Answers each message box titled Pelraren with Enter until the program ends, and returns its
    /// exit code.
    /// </summary>
    internal static int Answer(Process process)
    {
        var watch = Stopwatch.StartNew();
        while (!process.WaitForExit(500))
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "the program did not end");
            if (Tool("xdotool", "search --name ^Pelraren$").Trim().Length > 0) Tool("xdotool", "key Return");
        }
        return process.ExitCode;
    }

    internal static string Tool(string file, string args)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    /// <summary>A process named SkyrimSE (a copy of sleep), so the "game running" checks answer yes.</summary>
    internal static Process Skyrim()
    {
        string file = Path.Combine(Folder(), "SkyrimSE");
        File.Copy("/bin/sleep", file);
        Tool("chmod", "+x " + Quote(file));
        var process = Process.Start(new ProcessStartInfo(file, "120") { UseShellExecute = false });
        Until(() => Process.GetProcessesByName("SkyrimSE").Length > 0, 10);
        return process;
    }

    /// <summary>Waits for the condition, pumping window messages meanwhile.</summary>
    internal static void Until(Func<bool> condition, int seconds)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "condition not met in time");
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = new System.Collections.Concurrent.BlockingCollection<Action>();

    /// <summary>
    /// Runs the action on the one STA thread that holds every window of the tests: Mono posts all
    /// asynchronous continuations of Windows Forms to the first thread that made a control.
    /// </summary>
    internal static void Ui(Action action)
    {
        lock (UiWork)
            if (UiThread == null)
            {
                UiThread = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
                UiThread.SetApartmentState(ApartmentState.STA);
                UiThread.Start();
            }
        Exception failure = null;
        using (var done = new ManualResetEventSlim())
        {
            UiWork.Add(() => { try { action(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
            done.Wait();
        }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    static Thread UiThread;
}
