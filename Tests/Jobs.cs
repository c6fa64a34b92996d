/*
 * Runs the setup program and the installed launcher as child processes under a throwaway HOME and
 * checks what they leave behind or print. Home is an xUnit class fixture, so its constructor runs
 * one silent install for the whole Jobs class and every test reuses that installed tree and Root.
 * Wizard drives an interactive setup by writing one command per line to its standard input and
 * parsing each reply line from standard output as a JSON object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// A fresh HOME (Mono's registry and LocalApplicationData live under it) where setup /S has
/// installed into Folder, so the wizard recommends that folder on "ready".
/// </summary>
public class Home : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A new GUID per instance keeps each Home, including the extra one in the last test, in its
    /// own folder, which Dispose deletes recursively.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "workbot-" + Guid.NewGuid().ToString("N"));
    public readonly string Folder;
    public readonly int SilentExit;

    public Home()
    {
        Folder = Path.Combine(Root, "Work Bot");
        Directory.CreateDirectory(Root);
        // The folder contains a space, so the whole /D= argument is quoted to reach setup as a
        // single value.
        using (Process setup = Start(Path.Combine(Bin, "Work Bot Setup.exe"), "/S \"/D=" + Folder + "\""))
        {
            // Closing the redirected input at once gives the silent setup end-of-input instead of
            // a pipe that nobody writes to.
            setup.StandardInput.Close();
            setup.WaitForExit();
            SilentExit = setup.ExitCode;
        }
    }

    public Process Start(string program, string arguments)
    {
        // UseShellExecute must be false for the streams to be redirected and for the environment
        // changes below to reach the child.
        var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["HOME"] = Root;
        // Without XDG_DATA_HOME, Mono places LocalApplicationData under HOME/.local/share, the
        // path the tests check.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(start);
    }

    public void Dispose() { Directory.Delete(Root, true); }
}

public class Jobs : IClassFixture<Home>
{
    readonly Home home;
    public Jobs(Home home) { this.home = home; }

    /// <summary>Interactive setup, whose wizard talks over the stand-in's standard streams.</summary>
    class Wizard : IDisposable
    {
        readonly Process setup;
        public Wizard(Home home) { setup = home.Start(Path.Combine(Home.Bin, "Work Bot Setup.exe"), ""); }
        public void Send(string line) { setup.StandardInput.WriteLine(line); setup.StandardInput.Flush(); }
        public Dictionary<string, object> Answer(string line)
        {
            Send(line);
            // The wait is bounded at 30 seconds so a wizard that stays silent fails the test
            // instead of hanging it. The reply must be one line holding one JSON object.
            var answer = setup.StandardOutput.ReadLineAsync();
            Assert.True(answer.Wait(30000), "no answer to " + line);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer.Result);
        }
        public int Exit()
        {
            Assert.True(setup.WaitForExit(30000));
            return setup.ExitCode;
        }
        public void Dispose()
        {
            // Close is sent only if setup is still running; the wait that follows is not asserted,
            // so teardown never fails a test.
            if (!setup.HasExited) Send("close");
            setup.WaitForExit(30000);
            setup.Dispose();
        }
    }

    [Fact]
    public void SilentSetupInstallsTheTreeAndRemovesItsTempFolder()
    {
        Assert.Equal(0, home.SilentExit);
        foreach (string name in new[] { "Work Bot.exe", "launch.cjs", "base/resources/bin/workbot-node/node.exe" })
            Assert.True(File.Exists(Path.Combine(home.Folder, name)), name);
        // GetFileSystemEntries throws if the Temp folder is missing, so the folder must exist and
        // be empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(home.Root, ".local/share/Temp")));
    }

    [Fact]
    public void LauncherPassesOnlyLinksThatQuoteSafely()
    {
        string log = Path.Combine(home.Folder, "launch.log");
        using (Process launcher = home.Start(Path.Combine(home.Folder, "Work Bot.exe"), "workbot://a/b 'workbot://bad\"' http://x 'workbot://c\\' workbot://d"))
            Assert.True(launcher.WaitForExit(30000), "the launcher is showing an error");
        // The log can appear after the launcher exits, so this polls for up to 10 seconds (100 ×
        // 100 ms), then waits 200 ms more so a newly created file is complete.
        for (int wait = 0; wait < 100 && !File.Exists(log); wait++) Thread.Sleep(100);
        Thread.Sleep(200);
        Assert.Equal("workbot://a/b workbot://d\n", File.ReadAllText(log));
    }

    [Fact]
    public void ReadyAnswersTheRecordedLocation()
    {
        using (var wizard = new Wizard(home))
        {
            var location = wizard.Answer("ready");
            Assert.Equal("location", location["kind"]);
            Assert.Equal(home.Folder, location["folder"]);
            Assert.Equal("1.78.67", location["version"]);
            // JavaScriptSerializer turns a JSON array into an ArrayList when the target type is
            // object.
            Assert.NotEmpty((System.Collections.ArrayList)location["drives"]);
        }
    }

    [Fact]
    public void ChooseAndInstallOfAnInvalidFolderAnswerErrors()
    {
        using (var wizard = new Wizard(home))
        {
            wizard.Answer("ready");
            // Root is a Unix path with no drive letter, so choose rejects it with the same message
            // Target throws.
            Assert.Equal("请选择本地磁盘上的有效文件夹。", wizard.Answer("choose:" + home.Root)["message"]);
            Assert.Equal("请在本地磁盘上选择一个较短的安装目录。", wizard.Answer("install")["message"]);
        }
    }

    [Fact]
    public void BrowseReportsTheChosenFolderOrItsError()
    {
        using (var wizard = new Wizard(home))
        {
            wizard.Answer("ready");
            // Confirms the folder dialog once it is shown.
            using (Process key = Process.Start(new ProcessStartInfo("sh", "-c 'timeout 30 xdotool search --sync --name \"Browse For Folder\" >/dev/null && sleep 1 && xdotool key Return'") { UseShellExecute = false }))
            {
                // Answer blocks while the dialog is open; the shell command waits up to 30 seconds
                // for the window, then presses Return after one second.
                var answer = wizard.Answer("browse");
                Assert.Equal("error", answer["kind"]);
                Assert.Equal("请选择本地磁盘上的有效文件夹。", answer["message"]);
            }
        }
    }

    [Fact]
    public void WindowMinimizesDragsAndClosesWithoutInstall()
    {
        using (var wizard = new Wizard(home))
        {
            wizard.Answer("ready");
            wizard.Send("minimize");
            wizard.Send("drag");
            // These three commands are sent without Answer because no reply is read. 1602 is
            // 0x642, so the expected status is its low byte, 0x42 (66).
            wizard.Send("close");
            // 1602, as far as an exit status carries here.
            Assert.Equal(1602 & 0xFF, wizard.Exit());
        }
    }

    [Fact]
    public void WizardThatNeverHearsReadyFallsBackToTheInstallerUi()
    {
        // A separate Home is used because this install records a new location in that HOME, which
        // would change what "ready" reports in the other tests.
        using (var fresh = new Home())
        {
            var watch = Stopwatch.StartNew();
            using (var wizard = new Wizard(fresh))
            {
                Assert.Equal(0, wizard.Exit());
                Assert.True(watch.Elapsed.TotalSeconds >= 12);
                // Without "ready", the files go to the default per-user folder under
                // LocalApplicationData/Programs rather than to the fixture's Folder.
                Assert.True(File.Exists(Path.Combine(fresh.Root, ".local/share/Programs/Work Bot/launch.cjs")));
            }
        }
    }
}
