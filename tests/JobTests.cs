/*
 * Runs the bootstrap end to end through Bootstrap, each test on a fresh copy in its own temp
 * folder. The tests cover the first unpack, the hand-over of arguments, folder and variables, and
 * keeping or renewing the runtime folder. They also cover falling back to TMPDIR when .launcher
 * can't be made, and the failure message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

public class JobTests
{
    private const string AppExe = "L2 Solvitec Launcher.exe";

    [Fact]
    public void FirstStartUnpacksTheLauncher()
    {
        Bootstrap b = new Bootstrap();
        b.Start("");
        // A finished unpack leaves a .ready file holding the id and no .part folder beside the
        // runtime.
        Assert.Equal(Bootstrap.Id, File.ReadAllText(Path.Combine(b.Runtime, ".ready")));
        Assert.True(File.Exists(Path.Combine(b.Runtime, AppExe)));
        Assert.False(Directory.Exists(b.Runtime + ".part"));
    }

    [Fact]
    public void HandOverGivesArgumentsFolderAndVariables()
    {
        Bootstrap b = new Bootstrap();
        // Read by Windows rules, this gives four arguments: one, two words, say "hi", and an empty
        // one.
        b.Start("one \"two words\" \"say \\\"hi\\\"\" \"\"");
        Assert.Equal(0, b.ExitCode);
        // The working folder and PORTABLE_EXECUTABLE_DIR are the copy's folder, not the temp
        // folder Start runs mono in.
        Assert.Equal(new[] { "[one]", "[two words]", "[say \"hi\"]", "[]", b.Dir, b.Exe, b.Dir, "L2 Solvitec Launcher" }, b.Lines);
    }

    [Fact]
    public void LaterStartsKeepAReadyRuntimeAndRenewAnyOther()
    {
        Bootstrap b = new Bootstrap();
        string older = Path.Combine(b.Dir, ".launcher", "runtime", "1.0.0");
        Directory.CreateDirectory(older);
        // A stale .part folder with a leftover file must not end up in the runtime.
        Directory.CreateDirectory(b.Runtime + ".part");
        File.WriteAllText(Path.Combine(b.Runtime + ".part", "leftover"), "x");
        b.Start("");
        Assert.False(Directory.Exists(older));
        Assert.False(File.Exists(Path.Combine(b.Runtime, "leftover")));

        string kept = Path.Combine(b.Runtime, "kept");
        File.WriteAllText(kept, "x");
        b.Start("");
        Assert.True(File.Exists(kept));
        Assert.True(b.Launched);

        // Without the launcher exe the runtime is unpacked anew, dropping kept.
        File.Delete(Path.Combine(b.Runtime, AppExe));
        b.Start("");
        Assert.False(File.Exists(kept));
        Assert.True(b.Launched);
    }

    [Fact]
    public void ReadOnlyFolderUsesTheTempFolder()
    {
        Bootstrap b = new Bootstrap();
        // A plain file named .launcher blocks that folder, so the bootstrap falls back to TMPDIR.
        File.WriteAllText(Path.Combine(b.Dir, ".launcher"), "");
        string tmp = Directory.CreateDirectory(Path.Combine(b.Dir, "tmp")).FullName;
        b.Start("", tmp);
        Assert.True(File.Exists(Path.Combine(tmp, "L2Solvitec-launcher", Bootstrap.Id, AppExe)));
        Assert.True(b.Launched);
    }

    [Fact]
    public void NoStartIsReportedInAMessageBox()
    {
        Bootstrap b = new Bootstrap();
        File.WriteAllText(Path.Combine(b.Dir, ".launcher"), "");
        // With a file at tmp, TMPDIR tmp/sub can't be created either, leaving nowhere to unpack.
        File.WriteAllText(Path.Combine(b.Dir, "tmp"), "");
        int polls = 0;
        bool closed = false;
        // The splash has the same title but closes by itself, so keys go out only once the
        // bootstrap has waited two seconds.
        b.Start("", Path.Combine(b.Dir, "tmp", "sub"), delegate
        {
            if (++polls < 10) return;
            using (Process x = Process.Start(new ProcessStartInfo("xdotool", "search --name \"L2 Solvitec\" key --window %1 Return") { UseShellExecute = false }))
            {
                x.WaitForExit();
                // closed stays true once any xdotool run has found the window and sent Return.
                closed |= x.ExitCode == 0;
            }
        });
        Assert.True(closed);
        Assert.Equal(1, b.ExitCode);
        Assert.False(b.Launched);
    }

    /// <summary>
    /// Backslashes are doubled only before a quote or a closing quote, so a b\\ becomes "a b\\\\"
    /// while a\b c keeps one.
    /// </summary>
    [Theory]
    [InlineData(@"C:\x\y", @"C:\x\y")]
    [InlineData("a b", "\"a b\"")]
    [InlineData("a\tb", "\"a\tb\"")]
    [InlineData("", "\"\"")]
    [InlineData(@"a\""b", @"""a\\\""b""")]
    [InlineData(@"a b\\", @"""a b\\\\""")]
    [InlineData(@"a\b c", @"""a\b c""")]
    public void QuoteFollowsTheWindowsRules(string value, string quoted)
    {
        // Quote is private, so it is fetched by reflection and invoked with no instance.
        MethodInfo quote = Bootstrap.Program.GetMethod("Quote", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(quoted, quote.Invoke(null, new object[] { value }));
    }
}
