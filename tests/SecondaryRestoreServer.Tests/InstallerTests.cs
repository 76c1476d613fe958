using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SecondaryRestoreServer.Tests;

/// <summary>
/// Each test starts the built installer with mono, as a user does, on the display that the test
/// command provides, with its own empty TMPDIR and registry store. Being in one class, the tests
/// run one at a time: they share the display and the VVServer process name.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Climbs five folders from the test binary folder to reach the repository root, which both the
    /// installer and its VaultDB.cfg resource are found under.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string Exe = Path.Combine(Repo, "src/SecondaryRestoreServer/bin/SecondaryRestoreServer.exe");
    static readonly string[] Payload = { "VVServer.exe", "SecondaryRestoreSrv.chm", "SecondaryRestoreSrv.exe",
        "Shared.dll", "SharedMemDBLib.dll", "UNCStorage.dll", "Pool.dll", "PoolV5.dll", "PoolManagement.dll",
        "boost_thread-vc100-mt-1_48.dll", "vcredist_x86.exe", "Activation.dll", "VaultDB.cfg" };
    /// <summary>
    /// Mono's file-based registry keeps each key as a lowercased folder under the store root, so
    /// the tests create and check keys as plain directories.
    /// </summary>
    const string RuntimesKey = "LocalMachine/software/microsoft/visualstudio/10.0/vc/runtimes/x86";
    const string RedistKey = "LocalMachine/software/microsoft/visualstudio/10.0/vc/vcredist/x86";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own fresh root, and Dispose
    /// deletes it with everything in it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("installer-test").FullName;
    string output = "";
    string Tmp => Path.Combine(root, "tmp");
    string Registry => Path.Combine(root, "registry");
    string Folder => Path.Combine(Tmp, "SecondaryRestoreServer");
    string Log => Path.Combine(Folder, "RestoreServerInstall.log");

    public InstallerTests()
    {
        Directory.CreateDirectory(Tmp);
        Directory.CreateDirectory(Registry);
    }

    public void Dispose() => Directory.Delete(root, true);

    Process Start()
    {
        var info = new ProcessStartInfo("mono", Exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["TMPDIR"] = Tmp;
        info.Environment["MONO_REGISTRY_PATH"] = Registry;
        var installer = Process.Start(info)!;
        // What the stand-ins print comes through the installer's own output.
        installer.OutputDataReceived += (_, e) => { lock (this) output += e.Data + "\n"; };
        installer.BeginOutputReadLine();
        return installer;
    }

    static void WaitForEnd(Process installer)
    {
        Assert.True(installer.WaitForExit(60000), "the installer did not end");
        // The parameterless wait also waits until the redirected output has been fully read, so
        // output is complete afterwards.
        installer.WaitForExit();
    }

    static int Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument as it is, so patterns such as ^Fatal Error$ need no
        // quoting.
        args.ToList().ForEach(info.ArgumentList.Add);
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    // The installer must show the box and wait on it; OK is pressed until it ends. The first look
    // waits a moment: a search in the installer's first instants was seen to close its box at once.
    static void PressOkOnFatalError(Process installer)
    {
        bool shown = false;
        // Checks up to 120 times, 500 ms apart, for about a minute in all. xdotool exits with 0
        // only when it found the window and sent Return to it, and one success is enough.
        for (int i = 0; i < 120 && !installer.WaitForExit(500); i++)
            shown |= Run("xdotool", "search", "--name", "^Fatal Error$", "key", "--window", "%1", "Return") == 0;
        Assert.True(shown, "no Fatal Error box" +
            (installer.HasExited ? "; the installer ended: " + installer.StandardError.ReadToEnd() : ""));
        WaitForEnd(installer);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // one of the two runtime keys is not enough
    public void FirstRunExtractsInstallsRuntimeRunsServerAndCleansUp(bool runtimesKeyOnly)
    {
        // With only the Runtimes key present the installer must still run the runtime installer,
        // so both cases expect the same steps.
        if (runtimesKeyOnly)
            Directory.CreateDirectory(Path.Combine(Registry, RuntimesKey));
        WaitForEnd(Start());

        string log = File.ReadAllText(Log);
        var steps = Payload.Select(f => "Extracting " + Path.Combine(Folder, f)).Prepend("Extracting files")
            .Concat(new[] { "Installing Visual C++ Redistributable", "Launching SecondaryRestoreSrv.exe",
                "SecondaryRestoreSrv.exe has closed", "Cleaning up temporary files" });
        int at = 0;
        foreach (string step in steps)
        {
            // Each search starts where the previous step was found, so a step logged before an
            // earlier one is not found and fails.
            at = log.IndexOf(step, at, StringComparison.Ordinal);
            Assert.True(at >= 0, step + ": missing or out of order in\n" + log);
        }
        Assert.True(Directory.Exists(Path.Combine(Registry, RuntimesKey)));
        Assert.True(Directory.Exists(Path.Combine(Registry, RedistKey)));
        // The runtime installer ran with its switches and had ended before the server started.
        Assert.Contains("vcredist_x86 stand-in: /passive /promptrestart\nSecondaryRestoreSrv stand-in running\n", output);
        Assert.Contains("Working folder: " + Folder + "\n", output);
        // After cleanup only the log and the configuration file may remain in the extraction
        // folder.
        Assert.Equal(new[] { "RestoreServerInstall.log", "VaultDB.cfg" },
            Directory.GetFileSystemEntries(Folder).Select(Path.GetFileName).Order());
        Assert.Equal(File.ReadAllText(Path.Combine(Repo, "src/SecondaryRestoreServer/Resources/VaultDB.cfg")),
            File.ReadAllText(Path.Combine(Folder, "VaultDB.cfg")));
    }

    [Fact]
    public void RerunSkipsInstalledRuntimeKeepsEditedConfigAndAppendsToLog()
    {
        Directory.CreateDirectory(Path.Combine(Registry, RuntimesKey));
        Directory.CreateDirectory(Path.Combine(Registry, RedistKey));
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "VaultDB.cfg"), "edited\n");
        // A log from an earlier run must be kept at the start of the new log, not overwritten.
        File.WriteAllText(Log, "earlier run\n");
        WaitForEnd(Start());

        string log = File.ReadAllText(Log);
        Assert.StartsWith("earlier run\n", log);
        Assert.DoesNotContain("Installing Visual C++", log);
        Assert.Contains("Cleaning up temporary files", log);
        Assert.Equal("edited\n", File.ReadAllText(Path.Combine(Folder, "VaultDB.cfg")));
    }

    [Fact]
    public void WaitsWhileAVVServerProcessRuns()
    {
        string vvserver = Path.Combine(root, "VVServer");
        // A copy of sleep named VVServer gives a running process with that name, and the argument
        // 120 keeps it alive for 120 seconds.
        File.Copy("/bin/sleep", vvserver);
        Process installer;
        using (var server = Process.Start(vvserver, "120"))
        {
            installer = Start();
            for (int i = 0; i < 120 && !output.Contains("SecondaryRestoreSrv stand-in running"); i++)
                Thread.Sleep(250);
            Thread.Sleep(3000);
            bool waited = !installer.HasExited;
            // The window, hidden while the server ran, is shown again while the install waits.
            int shown = Run("xdotool", "search", "--onlyvisible", "--name", "^Secondary Restore Server Installer$");
            // Killing the server before the asserts lets the installer finish even if an assert
            // fails.
            server.Kill();
            Assert.True(waited, "the installer did not wait for VVServer");
            Assert.Equal(0, shown);
        }
        WaitForEnd(installer);

        string log = File.ReadAllText(Log);
        int waiting = log.IndexOf("Waiting for all instances of VVServer.exe to exit", StringComparison.Ordinal);
        // The range fails when the message is missing (index -1) or appears after cleanup.
        Assert.InRange(waiting, 0, log.IndexOf("Cleaning up temporary files", StringComparison.Ordinal));
    }

    [Fact]
    public void TempFolderThatCannotBeMadeShowsFatalErrorAndExits()
    {
        // A file where the extraction folder belongs makes creating that folder fail.
        File.WriteAllText(Folder, "");
        PressOkOnFatalError(Start());

        Assert.Equal(new[] { Folder }, Directory.GetFileSystemEntries(Tmp));
        // The registry store stays empty: the installer stopped before the runtime installer ran.
        Assert.Empty(Directory.GetFileSystemEntries(Registry));
    }

    [Fact]
    public void FailingStepLogsItsErrorAndSkipsTheLaterSteps()
    {
        // A folder named VVServer.exe makes extracting the first file fail.
        Directory.CreateDirectory(Path.Combine(Folder, "VVServer.exe"));
        PressOkOnFatalError(Start());

        string[] log = File.ReadAllLines(Log);
        // The next-to-last line is the failing step and the last line is its error, which names
        // the file but starts no further extraction.
        Assert.EndsWith("Extracting " + Path.Combine(Folder, "VVServer.exe"), log[^2]);
        Assert.Contains("VVServer.exe", log[^1]);
        Assert.DoesNotContain("Extracting", log[^1]);
        Assert.Empty(Directory.GetFileSystemEntries(Registry));
        Assert.DoesNotContain("stand-in", output);
    }
}
