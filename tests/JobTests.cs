/*
 * One test for each job of the patcher: quiet mode and the search for the game, run as users run
 * them in a child process, and the window, shown under Xvfb. Each works on a made file in its own
 * temporary folder; with no network every patch stops at the UPX download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public sealed class JobTests : IDisposable
{
    static readonly byte[] Made = { 77, 90, 1, 2, 3, 4 };
    readonly string dir = Path.Combine(Path.GetTempPath(), "fruitxp-test-" + Guid.NewGuid().ToString("N"));
    readonly string game;

    public JobTests()
    {
        Directory.CreateDirectory(dir);
        game = Path.Combine(dir, "FruitXP.exe");
        File.WriteAllBytes(game, Made);
    }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Starts the patcher as a child process, through mono where the tests run under Mono, and
    /// returns its exit code with what it wrote to standard error.
    /// </summary>
    static int Run(string exe, string arguments, out string error)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        ProcessStartInfo si = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
            };
        using (Process p = Process.Start(si))
        {
            error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static string LastLine(string text)
    {
        string[] lines = text.Trim().Split('\n');
        return lines[lines.Length - 1].Trim();
    }

    [Fact]
    public void QuietModeReportsTheErrorAndLeavesTheFile()
    {
        string exe = typeof(FruitXPPatcher).Assembly.Location, error;
        Assert.Equal(1, Run(exe, "\"" + game + "\" --quiet", out error));
        Assert.StartsWith("error: ", LastLine(error));
        Assert.Equal(Made, File.ReadAllBytes(game));
        Assert.False(File.Exists(Path.Combine(dir, "FruitXP_original.exe")));

        Assert.Equal(1, Run(exe, "--quiet \"" + Path.Combine(dir, "none.exe") + "\"", out error));
        Assert.StartsWith("error: ", LastLine(error));
    }

    [Fact]
    public void QuietModeFindsTheGameBesideItself()
    {
        string exe = Path.Combine(dir, "FruitXPPatcher.exe"), error;
        File.Copy(typeof(FruitXPPatcher).Assembly.Location, exe);
        Run(exe, "--quiet", out error);
        Assert.StartsWith("Downloading UPX...", error);
        Assert.Equal(Made, File.ReadAllBytes(game));
    }

    /// <summary>
    /// The window's controls, in the order in which the form adds them.
    /// </summary>
    static TextBox PathBox(Form f) { return (TextBox)f.Controls[3]; }
    static Button Browse(Form f) { return (Button)f.Controls[4]; }
    static Button Go(Form f) { return (Button)f.Controls[5]; }
    static Label Status(Form f) { return (Label)f.Controls[7]; }

    /// <summary>
    /// Pumps the window's messages until the patch run has ended, for a minute at most.
    /// </summary>
    static void WaitForTheRun(Form f)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!Status(f).Text.StartsWith("Something went wrong: ") && !Status(f).Text.StartsWith("Done!")
               && clock.Elapsed < TimeSpan.FromMinutes(1))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    void AssertTheRunFailedAndLeftTheFile(Form f)
    {
        Assert.StartsWith("Something went wrong: ", Status(f).Text);
        Assert.EndsWith("(FruitXP.exe was not changed)", Status(f).Text);
        Assert.True(PathBox(f).Enabled && Browse(f).Enabled && Go(f).Enabled);
        Assert.Equal(Made, File.ReadAllBytes(game));
    }

    [Fact]
    public void WindowShowsTheStatusOfThePath()
    {
        using (Form f = new FruitXPPatcher.PatcherForm(game, false))
        {
            f.Show();
            Assert.Equal("Unknown FruitXP.exe version - patching may not work (a backup is made).", Status(f).Text);
            Assert.True(Go(f).Enabled);

            PathBox(f).Text = Path.Combine(dir, "none.exe");
            Assert.Equal("Install FruitXP first (FruitXPSetup16.exe), or show where FruitXP.exe is.", Status(f).Text);
            Assert.False(Go(f).Enabled);
        }
    }

    [Fact]
    public void WindowPatchesOnTheWorkerWhenClicked()
    {
        using (Form f = new FruitXPPatcher.PatcherForm(game, false))
        {
            f.Show();
            Go(f).PerformClick();
            Assert.False(Go(f).Enabled);
            WaitForTheRun(f);
            AssertTheRunFailedAndLeftTheFile(f);
        }
    }

    [Fact]
    public void AutoStartsPatchingOnceShown()
    {
        using (Form f = new FruitXPPatcher.PatcherForm(game, true))
        {
            f.Show();
            WaitForTheRun(f);
            AssertTheRunFailedAndLeftTheFile(f);
        }
    }
}
