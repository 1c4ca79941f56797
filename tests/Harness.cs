using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Serves Body on 127.0.0.1 with byte ranges, slowly while Slow is set and not at all while Held is,
/// an HTML page at /page.html and 404 at /missing.
/// </summary>
public sealed class Server : IDisposable {
    public static readonly byte[] Body = new byte[1 << 20];
    static Server() { new Random(7).NextBytes(Body); }
    readonly HttpListener listener = new HttpListener();
    public readonly string Root;
    public volatile bool Slow, Held;
    public Server() {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Root = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Root);
        listener.Start();
        new Thread(() => { try { while (true) { HttpListenerContext context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(context)); } } catch (Exception) {} }) { IsBackground = true }.Start();
    }
    void Answer(HttpListenerContext context) {
        HttpListenerResponse response = context.Response;
        try {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/missing") { response.StatusCode = 404; return; }
            byte[] body = path == "/page.html" ? System.Text.Encoding.UTF8.GetBytes("<html>check</html>") : Body;
            response.ContentType = path == "/page.html" ? "text/html" : "application/octet-stream";
            response.AddHeader("Accept-Ranges", "bytes");
            long first = 0, last = body.Length - 1;
            string range = context.Request.Headers["Range"];
            if (range != null) {
                string[] ends = range.Substring(6).Split('-');
                first = long.Parse(ends[0]);
                if (ends[1] != "") last = long.Parse(ends[1]);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + first + "-" + last + "/" + body.Length);
            }
            response.ContentLength64 = last - first + 1;
            if (context.Request.HttpMethod == "HEAD") return;
            for (long at = first; at <= last; at += 16384) {
                if (Slow) Thread.Sleep(100);
                while (Held) Thread.Sleep(100);
                response.OutputStream.Write(body, (int)at, (int)Math.Min(16384, last - at + 1));
            }
        } catch (Exception) {
        } finally { try { response.Close(); } catch (Exception) {} }
    }
    public void Dispose() { listener.Close(); }
}

/// <summary>
/// Each test gets a folder, a server and the way to start aown.exe as a process.
/// </summary>
public abstract class Fixture : IDisposable {
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "aown-test-" + Guid.NewGuid().ToString("N"));
    public readonly Server Server = new Server();
    public string State { get { return Path.Combine(Folder, "tasks.json"); } }
    protected Fixture() { Directory.CreateDirectory(Folder); }
    /// <summary>
    /// Runs aown.exe with AOWN_STATE set to State and returns its exit code, output and errors.
    /// </summary>
    public static Tuple<int, string, string> Launch(string state, params string[] args) {
        ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aown.exe") }.Concat(args).Select(arg => "\"" + arg + "\""))) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["AOWN_STATE"] = state;
        using (Process process = Process.Start(start)) {
            System.Threading.Tasks.Task<string> errors = process.StandardError.ReadToEndAsync(), output = process.StandardOutput.ReadToEndAsync();
            // A launch that hangs, on a message box say, is killed so that the test fails instead.
            bool exited = process.WaitForExit(60000);
            if (!exited) process.Kill();
            Assert.True(exited);
            return Tuple.Create(process.ExitCode, output.Result, errors.Result);
        }
    }
    public virtual void Dispose() { Server.Dispose(); try { Directory.Delete(Folder, true); } catch (IOException) {} }
}

/// <summary>
/// The window as RunSingle runs it, with the hooks a user would answer: the save dialog gives Target
/// and the clipboard copy is recorded.
/// </summary>
class Probe : Desktop {
    static Probe() { Chinese = false; }
    public string Target, Copied;
    public int Asked;
    protected override void CopyText(string value) { Copied = value; }
    protected override string ChooseTarget(Form owner, string origin, string proposed) { Asked++; return Target; }
    /// <summary>
    /// Starts run on an STA thread, as Main does, and returns once its window shows the page.
    /// </summary>
    public static Window Start(string state, Action run, bool listens = false) {
        Environment.SetEnvironmentVariable("AOWN_STATE", state);
        Thread thread = new Thread(() => {
            WindowsFormsSynchronizationContext.AutoInstall = !listens;
            if (listens) SynchronizationContext.SetSynchronizationContext(new ThreadContext());
            run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Desktop form = null;
        Window.Until(() => (form = Application.OpenForms.OfType<Desktop>().FirstOrDefault()) != null
            && (bool)form.Invoke((Func<bool>)(() => ((Microsoft.Web.WebView2.WinForms.WebView2)form.Controls[0]).CoreWebView2 != null)));
        return new Window(form, thread);
    }
    public static Window Start(string state, bool listens = false) { return Start(state, () => RunSingle(() => new Probe()), listens); }
}

/// <summary>
/// Mono's WindowsFormsSynchronizationContext posts to a control of the first window thread in the process, so
/// once that test ends the pipe listener of a later window never resumes; a window that listens posts to its own.
/// </summary>
sealed class ThreadContext : SynchronizationContext {
    readonly Control control = new Control();
    public ThreadContext() { control.CreateControl(); }
    public override SynchronizationContext CreateCopy() { return this; }
    public override void Post(SendOrPostCallback callback, object state) { control.BeginInvoke(callback, state); }
    public override void Send(SendOrPostCallback callback, object state) { control.Invoke(callback, state); }
}

/// <summary>
/// Works a running window from the test thread: types page messages into the stand-in's input line,
/// reads what the page was sent and answers message boxes.
/// </summary>
sealed class Window : IDisposable {
    public readonly Desktop Form;
    readonly Thread thread;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    public Window(Desktop form, Thread thread) { Form = form; this.thread = thread; }
    /// <summary>
    /// Waits up to 30 seconds for done, which may throw while the state it reads is not there yet.
    /// </summary>
    public static void Until(Func<bool> done) {
        Func<bool> met = () => { try { return done(); } catch (Exception) { return false; } };
        for (int i = 0; i < 300 && !met(); i++) Thread.Sleep(100);
        Assert.True(met());
    }
    T On<T>(Func<T> action) { return (T)Form.Invoke(action); }
    public string Title { get { return On(() => Form.Text); } }
    /// <summary>
    /// Types the message and Enter without waiting, since the window may answer with a message box.
    /// </summary>
    public void Type(object message) {
        Form.BeginInvoke((Action)(() => {
            Control input = Form.Controls[0].Controls[1];
            input.Text = json.Serialize(message);
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) });
        }));
    }
    /// <summary>
    /// The messages the page was sent, oldest first.
    /// </summary>
    public List<Dictionary<string, object>> Sent {
        get { return On(() => ((ListBox)Form.Controls[0].Controls[0]).Items.Cast<string>().ToList()).Select(line => json.Deserialize<Dictionary<string, object>>(line)).ToList(); }
    }
    /// <summary>
    /// The job at index in the latest state the page was sent.
    /// </summary>
    public Dictionary<string, object> Job(int index) {
        var jobs = (System.Collections.ArrayList)Sent.Last(message => message.ContainsKey("jobs"))["jobs"];
        return (Dictionary<string, object>)jobs[index];
    }
    public string Phase(int index) { return (string)Job(index)["phase"]; }
    /// <summary>
    /// Waits for a message box, answers it and returns its text.
    /// </summary>
    public static string Answer(DialogResult result) {
        Form box = null;
        Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm" && form.Visible)) != null);
        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.Invoke((Action)(() => box.DialogResult = result));
        return text;
    }
    public bool Closed { get { return !thread.IsAlive; } }
    /// <summary>
    /// Closes the window as its close box does and waits until RunSingle returns.
    /// </summary>
    public void Close() {
        if (!Closed) Form.BeginInvoke((Action)Form.Close);
        Assert.True(thread.Join(30000));
    }
    public void Dispose() { if (!Closed) Close(); }
}
