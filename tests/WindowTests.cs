/*
 * Drives a Probe window through the same JSON messages its page would send, then reads back the
 * jobs lists, errors, title and message boxes. Open types init and waits until a message holding a
 * jobs list has come back, so each test starts from a loaded list. Add points a link at the
 * fixture's server and folder and sets Slow first, so a transfer can still be seen in progress.
 * Tests that start aown.exe a second time open the window with listens set, so that its pipe
 * listener runs on its own thread context.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The window with its page, engine and pipe, driven the way the page and the user drive it.
/// </summary>
public class WindowTests : Fixture {
    /// <summary>
    /// Kept in a field so that Dispose closes the window even when an assertion throws part way
    /// through.
    /// </summary>
    Window window;
    string Target(string name) { return Path.Combine(Folder, name); }
    Window Open(bool listens = false) {
        window = Probe.Start(State, listens);
        window.Type(new { op = "init" });
        Window.Until(() => window.Sent.Any(message => message.ContainsKey("jobs")));
        return window;
    }
    void Add(string name, bool slow = true) {
        Server.Slow = slow;
        window.Type(new { op = "add", url = Server.Root + name, path = Folder, start = true });
    }
    public override void Dispose() {
        // Server threads loop while Held and sleep while Slow. Clearing both lets them finish
        // before the base Dispose closes the listener and deletes the folder.
        Server.Slow = Server.Held = false;
        if (window != null) window.Dispose();
        base.Dispose();
    }

    [Fact]
    public void RegionPicksTheLanguage() {
        Assert.True(Desktop.UsesChinese("TW"));
        Assert.False(Desktop.UsesChinese("SG"));
    }

    [Fact]
    public void AddFollowsProgressInTheTitle() {
        Open();
        Add("file.bin");
        // The title reads "Aown | phase | percent | connections". While the server is slow it must
        // show four connections. After Slow is cleared it must reach 100.0% with 0 connections.
        Window.Until(() => window.Title.StartsWith("Aown | Downloading | ") && window.Title.EndsWith(" | 4 connections"));
        Server.Slow = false;
        Window.Until(() => window.Title == "Aown | Completed | 100.0% | 0 connections");
        Assert.Equal(Server.Body, File.ReadAllBytes(Target("file.bin")));
    }

    [Fact]
    public void CommandLineLinkStartsAfterInit() {
        // Main keeps the command-line link in the static guiArgs. The finally sets it back to an
        // empty array, so later tests in this process start without that link.
        FieldInfo guiArgs = typeof(Desktop).GetField("guiArgs", BindingFlags.NonPublic | BindingFlags.Static);
        MethodInfo main = typeof(Desktop).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        try {
            window = Probe.Start(State, () => main.Invoke(null, new object[] { new[] { "--gui", Server.Root + "file.bin", Target("main.bin") } }));
            window.Type(new { op = "init" });
            // The link is passed only to Main. The file showing up after init proves that Main
            // queued it and that init started it.
            Window.Until(() => File.Exists(Target("main.bin")));
            Assert.Equal(Server.Body, File.ReadAllBytes(Target("main.bin")));
        } finally { guiArgs.SetValue(null, new string[0]); }
    }

    [Fact]
    public void SecondLaunchHandsItsLinkToTheWindow() {
        Open(true);
        var run = Launch(State, "--gui", Server.Root + "file.bin", Target("second.bin"));
        Assert.Equal(0, run.Item1);
        Window.Until(() => File.Exists(Target("second.bin")));
        // A client that leaves without the acknowledgment must not break the pipe for the next launch.
        string key = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(State.ToUpperInvariant()))).Replace("-", "");
        using (NamedPipeClientStream client = new NamedPipeClientStream(".", "Aown-" + key, PipeDirection.InOut)) {
            client.Connect(4000);
            client.Write(Encoding.UTF8.GetBytes("[]\n"), 0, 3);
        }
        // A plain --gui launch still exits with 0 after that client. The jobs list still holds
        // only the one job from the earlier launch, because the empty list added nothing.
        Assert.Equal(0, Launch(State, "--gui").Item1);
        Assert.Single(window.Sent.Last(message => message.ContainsKey("jobs"))["jobs"] as System.Collections.ArrayList);
    }

    [Fact]
    public void BusyAddsNothingButAForwardedLinkWaitsQueued() {
        Open(true);
        // Held stalls every transfer, so all three jobs stay downloading until Dispose clears it.
        Server.Held = true;
        foreach (string name in new[] { "a.bin", "b.bin", "c.bin" }) Add(name);
        Window.Until(() => window.Phase(2) == "downloading");
        Add("d.bin");
        // A fourth add typed into the page is refused with Busy. The same kind of link forwarded
        // by a second launch still exits with 0 and becomes job 3, queued.
        Window.Until(() => "Busy".Equals(window.Sent.Last()["error"]));
        Assert.Equal(0, Launch(State, "--gui", Server.Root + "e.bin", Folder).Item1);
        Window.Until(() => window.Phase(3) == "queued");
    }

    [Fact]
    public void PauseResumeAndCancel() {
        Open();
        Add("file.bin");
        // Waits until some bytes have arrived, so the pause lands mid-transfer and must leave
        // file.bin.part behind.
        Window.Until(() => window.Phase(0) == "downloading" && Convert.ToInt64(window.Job(0)["received"]) > 0);
        window.Type(new { op = "pause", index = 0 });
        Window.Until(() => window.Phase(0) == "paused");
        Assert.True(File.Exists(Target("file.bin.part")));
        window.Type(new { op = "resume", index = 0 });
        Window.Until(() => window.Phase(0) == "downloading");
        window.Type(new { op = "cancel", index = 0 });
        Window.Until(() => window.Phase(0) == "cancelled");
        // There are no jobs at index 7, so resume must report "No such task: 7".
        window.Type(new { op = "resume", index = 7 });
        Window.Until(() => "No such task: 7".Equals(window.Sent.Last()["error"]));
    }

    [Fact]
    public void DeleteNeedsYesAndKeepsACompletedFile() {
        Open();
        // file.bin downloads at full speed and completes. other.bin is slow, so its .part file
        // still exists when the delete is asked for.
        Add("file.bin", false);
        Window.Until(() => window.Phase(0) == "complete");
        Add("other.bin");
        Window.Until(() => File.Exists(Target("other.bin.part")));
        window.Type(new { op = "delete", index = 1 });
        // Answering No to the prompt, which names the file, keeps the job.
        Assert.Contains("other.bin", Window.Answer(DialogResult.No));
        window.Type(new { op = "delete", index = 1 });
        Window.Answer(DialogResult.Yes);
        Window.Until(() => !File.Exists(Target("other.bin.part")));
        // Deleting the completed job 0 empties the list but leaves file.bin on disk.
        window.Type(new { op = "delete", index = 0 });
        Window.Answer(DialogResult.Yes);
        Window.Until(() => ((System.Collections.ArrayList)window.Sent.Last()["jobs"]).Count == 0);
        Assert.True(File.Exists(Target("file.bin")));
    }

    [Fact]
    public void CopyAndPaste() {
        Open();
        window.Type(new { op = "copy", value = "http://example.test/a", source = "link0" });
        Window.Until(() => "link0".Equals(window.Sent.Last()["copied"]));
        Assert.Equal("http://example.test/a", ((Probe)window.Form).Copied);
        // The clipboard is set on the window's STA thread.
        window.Form.Invoke((Action)(() => Clipboard.SetText("http://example.test/b")));
        window.Type(new { op = "paste" });
        Window.Until(() => "http://example.test/b".Equals(window.Sent.Last()["clip"]));
    }

    [Fact]
    public void VerificationSavesToANewAbsolutePathOnly() {
        Open();
        Probe probe = (Probe)window.Form;
        // ChooseTarget hands back Target each time and counts the calls in Asked.
        probe.Target = Target("checked.bin");
        window.Type(new { op = "verify", url = Server.Root + "file.bin" });
        Window.Until(() => File.Exists(Target("checked.bin")));
        Assert.Equal(Server.Body, File.ReadAllBytes(Target("checked.bin")));
        // The first request saves the body to checked.bin and leaves no .aown-* file in the
        // folder.
        Assert.Empty(Directory.GetFiles(Folder, ".aown-*"));
        File.WriteAllText(Target("taken.bin"), "mine");
        probe.Target = Target("taken.bin");
        window.Type(new { op = "verify", url = Server.Root + "file.bin" });
        // For the existing taken.bin, the test waits only for the second prompt.
        Window.Until(() => probe.Asked == 2);
        probe.Target = Target("app.apk");
        window.Type(new { op = "verify", url = Server.Root + "file.bin" });
        Window.Until(() => Directory.GetFiles(Folder, ".aown-*.apk").Length == 1);
        // After the request for app.apk, one .aown-*.apk file sits in the folder and app.apk never
        // appears. taken.bin still reads "mine".
        Assert.Equal("mine", File.ReadAllText(Target("taken.bin")));
        Assert.False(File.Exists(Target("app.apk")));
    }

    [Fact]
    public void CloseSavesTheListAndResumeContinues() {
        Open();
        Add("file.bin");
        Window.Until(() => Convert.ToInt64(window.Job(0)["received"]) > 0);
        // Closes the window mid-download. The next Open reads the same State file and must show
        // the job paused, with the received bytes kept.
        window.Close();
        Server.Slow = false;
        Open();
        Assert.Equal("paused", window.Phase(0));
        long kept = Convert.ToInt64(window.Job(0)["received"]);
        Assert.True(kept > 0);
        window.Type(new { op = "resume", index = 0 });
        Window.Until(() => window.Phase(0) == "complete");
        Assert.Equal(Server.Body, File.ReadAllBytes(Target("file.bin")));
    }

    [Fact]
    public void FailedSaveAsksBeforeExiting() {
        Open();
        // A directory at the State path makes saving the list fail when the window closes. No
        // keeps the window open; Yes lets it close, and window.Close then waits for its thread.
        Directory.CreateDirectory(State);
        window.Form.BeginInvoke((Action)window.Form.Close);
        Assert.Contains("Exit anyway?", Window.Answer(DialogResult.No));
        Assert.False(window.Closed);
        window.Form.BeginInvoke((Action)window.Form.Close);
        Window.Answer(DialogResult.Yes);
        window.Close();
    }

    [Fact]
    public void UnreadableTaskFileClosesTheWindow() {
        // The task file is not valid JSON, so init must show an error box, and the form is
        // disposed after OK.
        File.WriteAllText(State, "not json");
        window = Probe.Start(State);
        window.Type(new { op = "init" });
        Assert.StartsWith("Could not load tasks: ", Window.Answer(DialogResult.OK));
        Window.Until(() => window.Form.IsDisposed);
    }
}
