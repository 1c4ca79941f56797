/*
 * Runs aown.exe with mono as a separate process and checks its exit code, its standard output and
 * its error output. The console mode gets a link and a destination. In window mode, --gui with
 * three more arguments is refused.
 */
using System.IO;
using Xunit;

/// <summary>
/// aown.exe as a process: the console mode and the command-line rules of the window mode.
/// </summary>
public class ConsoleTests : Fixture {
    [Fact]
    public void DownloadsOnFourConnections() {
        string target = Path.Combine(Folder, "file.bin");
        // Slow makes the server sleep 100 ms before each 16 KiB chunk, so the 1 MiB body takes
        // about 6.4 s on a single connection.
        Server.Slow = true;
        var run = Launch(State, Server.Root + "file.bin", target);
        Assert.Equal(0, run.Item1);
        Assert.Contains("4 connections", run.Item2);
        // The output ends with the saved path and a newline.
        Assert.EndsWith(target + "\n", run.Item2);
        Assert.Equal(Server.Body, File.ReadAllBytes(target));
    }

    [Fact]
    public void RefusesBadInput() {
        var missing = Launch(State, Server.Root + "missing", Folder);
        Assert.Equal(1, missing.Item1);
        Assert.Contains("404", missing.Item3);
        // A 404 leaves no file named after the link in the folder.
        Assert.False(File.Exists(Path.Combine(Folder, "missing")));
        var scheme = Launch(State, "ftp://127.0.0.1/file.bin", Folder);
        Assert.Equal(1, scheme.Item1);
        Assert.Contains("http or https", scheme.Item3);
        var usage = Launch(State, "only-one");
        Assert.Equal(1, usage.Item1);
        Assert.Contains("Usage: aown URL destination", usage.Item3);
    }

    [Fact]
    public void WindowModeTakesOneLinkOrNone() {
        var run = Launch(State, "--gui", "a", "b", "c");
        Assert.Equal(1, run.Item1);
        Assert.Contains("Usage: aown --gui [URL destination]", run.Item3);
    }
}
