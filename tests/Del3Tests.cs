/*
 * Runs del3 end to end and checks both its printed output and what remains on disk. The
 * constructor builds a fixed tree: two top-level files, sub with c.txt, x.txt and deep/d.txt, and
 * sub2 with e.txt. Run starts del3 under Mono with the given arguments and returns its whole
 * output. Left then checks which entries survived. Dispose removes the temp root after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test starts the built del3.exe under Mono, as a user would, on a tree made in a
// lower-case temp folder, and checks what it printed and what is left on disk.
public class Del3Tests : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own root, so tests never share a tree.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "del3_" + Guid.NewGuid().ToString("n"));
    private readonly string _old;

    public Del3Tests()
    {
        _old = Path.Combine(_root, "old");
        Directory.CreateDirectory(Path.Combine(_old, "sub", "deep"));
        Directory.CreateDirectory(Path.Combine(_old, "sub2"));
        foreach (var f in new[] { "a.txt", "b.txt", "sub/c.txt", "sub/x.txt", "sub/deep/d.txt", "sub2/e.txt" })
            File.WriteAllText(Path.Combine(_old, f), f);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// del3 takes Windows-style paths, so each path is passed with backslashes.
    /// </summary>
    private static string Win(string path) => path.Replace('/', '\\');

    /// <summary>
    /// Asserting exit code 0 makes a failed chattr fail the test, rather than letting it go on with
    /// a file that is not locked.
    /// </summary>
    private static void Chattr(string flag, string file)
    {
        using var p = Process.Start("chattr", new[] { flag, file });
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// Goes four levels up from the test output folder and then into src/bin. For example, from
    /// tests/bin/Debug/net8.0 the build configuration is "Debug", so this gives
    /// src/bin/Debug/net48/del3.exe.
    /// </summary>
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48", "del3.exe");

    private static Process Start(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // MONO_IOMAP=all makes Mono map backslash paths and case-insensitive names onto the Linux
        // file system.
        psi.Environment["MONO_IOMAP"] = "all";
        return Process.Start(psi)!;
    }

    private static string Run(params string[] args)
    {
        using var p = Start("mono", [Exe, .. args]);
        // Closing stdin at once leaves del3 nothing to read from the test.
        p.StandardInput.Close();
        // Reading all output before waiting keeps a full pipe from blocking the child while the
        // test waits for it to exit.
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(30000), "del3 did not end");
        return output;
    }

    private bool Left(string relative) => Path.Exists(Path.Combine(_old, relative));

    [Fact]
    public void HelpPrintsBannerAndUsageAndDeletesNothing()
    {
        // A real path and /s are passed with /?, so the test shows that help alone is acted on.
        var output = Run("/?", "/s", Win(_old));
        Assert.StartsWith("del3 v. 1.0.0.0 - ", output);
        Assert.Contains("del3 [/s] [/b] [/v] [/q] [/i] [/w] [drive:]path", output);
        Assert.True(Left("a.txt") && Left("sub/c.txt"));
    }

    [Fact]
    public void MissingOrUnknownPathIsReportedAndNothingDeleted()
    {
        Assert.Contains("Path not passed as command line parameter: use /? for help", Run("/s"));
        // A path that does not exist gets the same message as a missing path.
        Assert.Contains("Path not passed as command line parameter: use /? for help", Run("/s", Win(_old) + "\\nothere"));
        Assert.True(Left("a.txt") && Left("sub/c.txt"));
    }

    [Fact]
    public void NoOptionDeletesTopLevelFilesOnly()
    {
        var output = Run(Win(_old));
        Assert.Contains("Deleted 2 file(s)", output);
        Assert.DoesNotContain("folder(s)", output);
        Assert.DoesNotContain("Now deleting file", output);
        Assert.False(Left("a.txt") || Left("b.txt"));
        Assert.True(Left("sub/c.txt") && Left("sub/deep/d.txt") && Left("sub2/e.txt"));
    }

    [Fact]
    public void SubfoldersOptionEmptiesTheFolder()
    {
        var output = Run("/s", Win(_old));
        Assert.Contains("Deleted 5 file(s)", output);
        // The two folders counted are sub and sub2. The folder deep goes along with sub.
        Assert.Contains("Deleted 2 folder(s)", output);
        Assert.True(Directory.Exists(_old));
        Assert.Empty(Directory.GetFileSystemEntries(_old));
    }

    [Fact]
    public void BaseOptionRemovesTheWholeTree()
    {
        // /b removes the root folder itself, and it counts as the one folder deleted.
        Assert.Contains("Deleted 1 folder(s)", Run("/b", Win(_old)));
        Assert.False(Directory.Exists(_old));
    }

    [Fact]
    public void SimulateLogsAndDeletesNothing()
    {
        var output = Run("/i", "/s", Win(_old));
        Assert.Contains("Now deleting all files in folder \"" + Win(_old) + "\\\"", output);
        Assert.Contains("Now deleting subfolder ", output);
        Assert.Contains("sub\\\"", output);
        Assert.Contains("sub2\\\"", output);
        Assert.DoesNotContain("Deleted", output);
        Assert.True(Left("a.txt") && Left("sub/deep/d.txt") && Left("sub2/e.txt"));
    }

    [Fact]
    public void VerboseLogsFoldersAndSubfolders()
    {
        var output = Run("/v", "/s", Win(_old));
        Assert.Contains("Now deleting all files in folder", output);
        Assert.Contains("Now deleting subfolder", output);
        // File lines use the forward-slash form of the path, while folder lines keep backslashes.
        Assert.Contains("Now deleting file \"" + _old + "/sub/c.txt\"", output);
        Assert.Empty(Directory.GetFileSystemEntries(_old));
    }

    [Fact]
    public void IgnoreErrorsGoesOnPastAFileThatCannotBeDeleted()
    {
        var locked = Path.Combine(_old, "sub", "c.txt");
        // The immutable flag makes deleting this one file fail.
        Chattr("+i", locked);
        try
        {
            var stopped = Run("/s", Win(_old));
            // Without /g, del3 stops at the first error and never prints the summary rule.
            Assert.Contains("Error Access", stopped);
            Assert.DoesNotContain("-----", stopped);

            var output = Run("/s", "/g", Win(_old));
            Assert.Contains("Not deleted (because of errors) 1 file(s)", output);
            // The folder that still holds the locked file, sub, is counted as not deleted.
            Assert.Contains("Not deleted (because of errors) 1 folder(s)", output);
            Assert.True(Left("sub/c.txt"));
            Assert.False(Left("a.txt") || Left("sub/x.txt") || Left("sub2"));
        }
        finally
        {
            // The flag is cleared in finally so Dispose can still remove the tree.
            Chattr("-i", locked);
        }
    }

    [Fact]
    public void WaitPausesUntilAKeyComes()
    {
        // Mono waits for a key only on a terminal, so del3 runs under script(1), which gives it one.
        using var p = Start("script", "-qec", $"mono '{Exe}' /w '{Win(_old)}'", "/dev/null");
        // Still running after three seconds means del3 is waiting for a key.
        Assert.False(p.WaitForExit(3000), "del3 ended without a key");
        p.StandardInput.Write("k");
        p.StandardInput.Flush();
        Assert.True(p.WaitForExit(30000), "del3 did not end after a key");
        Assert.Contains("Press a key to exit...", p.StandardOutput.ReadToEnd());
        // The files are already gone before the pause, so deleting happens first.
        Assert.False(Left("a.txt"));
    }

    [Fact]
    public void OptionsParseInUpperCaseJoinedAndPathWithSpaceAndStrayQuote()
    {
        var spaced = Path.Combine(_old, "my dir");
        Directory.CreateDirectory(Path.Combine(spaced, "inner"));
        File.WriteAllText(Path.Combine(spaced, "f.txt"), "f");

        // Two options are joined in one argument. The path contains a space and ends with a stray
        // quote character.
        var output = Run("/S/V", Win(spaced) + "\"");
        Assert.Contains("Now deleting subfolder", output);
        // The one folder deleted is inner, and the folder "my dir" itself is kept.
        Assert.Contains("Deleted 1 folder(s)", output);
        Assert.True(Directory.Exists(spaced));
        Assert.Empty(Directory.GetFileSystemEntries(spaced));
    }
}
