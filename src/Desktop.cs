/*
 * Runs a single-window download manager. Main either gives the command line to the native engine's
 * console mode or starts the GUI through RunSingle. RunSingle uses a lock file beside the
 * task-state file to decide whether this process owns the window or must forward its link over a
 * named pipe to the process that does. The window hosts a WebView2 page from an embedded resource,
 * and messages from that page arrive in Receive. Receive turns them into JSON commands for the
 * engine through Call, which posts each new engine reply back to the page and sums it up in the
 * title bar. A 200 ms timer polls the engine with "tick" and, once closing starts, with "close"
 * until the list is saved. Verify opens a separate, restricted browser window where the user can
 * save one download at a time to a confirmed path.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
class Desktop : Form {
    /// <summary>
    /// Fixed once when the type loads, from the current region; every Local call follows it.
    /// </summary>
    protected static bool Chinese = UsesChinese(RegionInfo.CurrentRegion.TwoLetterISORegionName);
    static string[] guiArgs = new string[0];
    /// <summary>
    /// 1048576 is 1024 × 1024, so a reply or page message over 1 MiB of JSON makes the serializer
    /// throw.
    /// </summary>
    protected readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    protected readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill, AllowExternalDrop = false };
    /// <summary>
    /// Started only after the engine accepts "init" in Receive.
    /// </summary>
    readonly Timer timer = new Timer { Interval = 200 };
    /// <summary>
    /// ready means the engine loaded the task list, closing means a close is handed to the timer
    /// while the engine saves, and closed is the final state that lets FormClosing go through.
    /// </summary>
    bool ready, closing, closed;
    /// <summary>
    /// Last JSON posted to the page. Call skips a reply identical to it, so callers that need the
    /// result reset it to "" first.
    /// </summary>
    string last = "";
    /// <summary>
    /// Job list from the latest reply that had "jobs". Indexes sent by the page point into it.
    /// </summary>
    IList jobs;
    protected string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "aown", "WebView2");
    /// <summary>
    /// Set by RunSingle before Application.Run. Receive starts Listen only when it is set.
    /// </summary>
    NamedPipeServerStream inbox;

    /// <summary>
    /// Takes a NUL-terminated UTF-8 JSON command and returns a pointer to a NUL-terminated UTF-8
    /// JSON reply, which Call measures and copies.
    /// </summary>
    [DllImport("aown_engine.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr aown_dispatch(byte[] request);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(uint processId);
    /// <summary>
    /// Gets no arguments from here, and its return value becomes the process exit code.
    /// </summary>
    [DllImport("aown_engine.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int aown_cli();
    /// <summary>
    /// For example, "TW" gives true and "SG" gives false.
    /// </summary>
    internal static bool UsesChinese(string region) {
        return region == "CN" || region == "HK" || region == "MO" || region == "TW";
    }
    protected static string Local(string zh, string en) {
        return Chinese ? zh : en;
    }
    [STAThread]
    static void Main(string[] args) {
        // Any first argument other than --gui goes to the engine's console mode. uint.MaxValue is
        // ATTACH_PARENT_PROCESS, so output appears in the launching terminal.
        if (args.Length > 0 && args[0] != "--gui") {
            AttachConsole(uint.MaxValue);
            Environment.ExitCode = aown_cli();
            return;
        }
        // Only "--gui URL destination" carries a link, and "--gui" alone leaves guiArgs empty. Two
        // arguments, or four and more, are a usage error.
        if (args.Length == 3) guiArgs = new[] { args[1], args[2] };
        else if (args.Length > 1) {
            AttachConsole(uint.MaxValue);
            Console.Error.WriteLine("Usage: aown --gui [URL destination]");
            Environment.ExitCode = 1;
            return;
        }
        SetProcessDPIAware();
        RunSingle(() => new Desktop());
    }
    protected static void RunSingle(Func<Desktop> create) {
        Application.EnableVisualStyles();
        try {
            // The task file is AOWN_STATE or %LOCALAPPDATA%\aown\tasks.json. It is made absolute
            // and written back, so later readers in this process see the same full path.
            string state = Path.GetFullPath(Environment.GetEnvironmentVariable("AOWN_STATE")
                ?? Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "aown", "tasks.json"));
            Environment.SetEnvironmentVariable("AOWN_STATE", state);
            Directory.CreateDirectory(Path.GetDirectoryName(state));
            // Hashing the upper-cased full path means launches naming the same file in any letter
            // case meet on one pipe, while different task files get separate windows.
            string key = BitConverter.ToString(SHA256.Create()
                .ComputeHash(Encoding.UTF8.GetBytes(state.ToUpperInvariant())));
            // Mono makes the pipe a socket under the temp folder, whose path may not exceed 108
            // characters, so there the key drops its dashes.
            if (Environment.OSVersion.Platform == PlatformID.Unix) key = key.Replace("-", "");
            string pipe = "Aown-" + key;
            FileStream gate;
            try {
                // Opening with FileShare.None makes this file the per-list mutex. The using below
                // holds it for the whole life of the window.
                gate = new FileStream(state + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Mono does not enforce FileShare.None between processes, but it does enforce a
                // lock, which then fails with error 33.
                if (Environment.OSVersion.Platform == PlatformID.Unix) gate.Lock(0, 0);
            } catch (IOException error) when ((error.HResult & 0xffff) == 32 || (error.HResult & 0xffff) == 33) {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut,
                    PipeOptions.None, TokenImpersonationLevel.Identification)) {
                    // Throws after 4 seconds if no server is listening, and the outer catch
                    // reports it.
                    client.Connect(4000);
                    // The destination is made absolute here because the receiving process may have
                    // another working directory. A bare launch sends an empty array, which only
                    // brings the window forward.
                    string[] outgoing = guiArgs.Length == 2
                        ? new[] { guiArgs[0], Path.GetFullPath(guiArgs[1]) }
                        : guiArgs;
                    // Wire format: one JSON string array ending in a newline. The server answers
                    // with the single byte 1 once it has handled the request.
                    byte[] message = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(outgoing) + "\n");
                    client.Write(message, 0, message.Length);
                    byte[] answer = new byte[1];
                    Task<int> read = client.ReadAsync(answer, 0, 1);
                    // A timeout, a closed pipe (0 bytes) or any other byte ends this launch with
                    // exit code 1 and a message.
                    if (!read.Wait(15000) || read.Result != 1 || answer[0] != 1) {
                        throw new IOException(Local("已有窗口未确认请求。", "The existing window did not confirm the request."));
                    }
                }
                return;
            }
            using (gate) {
            // The ACL grants access only to the current user's SID. A maximum of one server
            // instance means a second server with this name cannot be created.
            // Mono cannot read the user's SID, so there the pipe gets no ACL.
            PipeSecurity access = Environment.OSVersion.Platform == PlatformID.Unix ? null : new PipeSecurity();
            if (access != null) access.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
                AccessControlType.Allow));
            using (NamedPipeServerStream instance = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, access))
            using (Desktop app = create()) {
                app.inbox = instance;
                Application.Run(app);
            }
            }
        } catch (Exception error) {
            // Every startup failure, forwarding failures included, shows the innermost exception's
            // message.
            Environment.ExitCode = 1;
            MessageBox.Show(error.GetBaseException().Message, "Aown");
        }
    }
    /// <summary>
    /// Serves one client at a time: wait, read one line, act, acknowledge, then disconnect in
    /// finally. It loops until the form is closed or disposed, and each failure is logged without
    /// ending the loop.
    /// </summary>
    async void Listen() {
        while (!IsDisposed && !closed) {
            bool accepted = false;
            try {
                await inbox.WaitForConnectionAsync();
                accepted = true;
                // leaveOpen is true because the same pipe stream is reused for the next client.
                using (StreamReader reader = new StreamReader(inbox, Encoding.UTF8, false, 4096, true)) {
                    Task<string> input = reader.ReadLineAsync();
                    // A client that sends no full line within 5 seconds gets no acknowledgment.
                    // The continue still runs finally, which disconnects it.
                    if (await Task.WhenAny(input, Task.Delay(5000)) != input) continue;
                    string text = await input;
                    if (IsDisposed) return;
                    // While saving, requests are dropped without the acknowledgment byte, so the
                    // forwarding launch times out and reports failure.
                    if (closing) continue;
                    string[] request = serializer.Deserialize<string[]>(text);
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Activate();
                    // Only a two-element request adds a task. Anything else just raises the window
                    // and is still acknowledged.
                    if (request.Length == 2) {
                        last = "";
                        Dictionary<string, object> state = Call(new { op = "add", url = request[0],
                            path = request[1], start = true });
                        // When the engine answers "Busy", the add is repeated with start false, so
                        // the link is still recorded without starting.
                        if (state.ContainsKey("error") && (string)state["error"] == "Busy") Call(new { op = "add",
                            url = request[0], path = request[1], start = false });
                    }
                    inbox.WriteByte(1);
                }
            } catch (Exception error) { Diagnose("Activate " + error.GetType().Name); }
            finally { if (accepted) inbox.Disconnect(); }
        }
    }
    /// <summary>
    /// Appends one line with an ISO-8601 UTC timestamp to diagnostics.log. IO and access errors are
    /// swallowed, so logging never breaks the caller.
    /// </summary>
    protected void Diagnose(string stage) {
        try {
            Directory.CreateDirectory(profile);
            File.AppendAllText(Path.Combine(profile, "diagnostics.log"),
                DateTime.UtcNow.ToString("o") + " " + stage + Environment.NewLine);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Called once, right after the engine accepts "init".
    /// </summary>
    protected virtual void OnReady() {}

    protected Desktop() {
        Text = "Aown"; MinimumSize = new Size(850, 560); ClientSize = new Size(1100, 740);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(view);
        // WebView2 starts on Shown, after the window has a handle.
        Shown += Init;
        // Before ready, or once closed, the window closes normally. Otherwise owned verification
        // windows are closed first, and if one refuses (its download prompt answered No) the close
        // stops. Then the close is cancelled and handed to the timer, and the view is disabled
        // while saving.
        FormClosing += (s, e) => { if (!ready || closed) return;
            foreach (Form child in OwnedForms) {
                child.Close();
                if (!child.IsDisposed) { e.Cancel = true; return; }
            }
            e.Cancel = true; closing = true; Text = Local("Aown · 正在保存进度", "Aown · Saving progress"); view.Enabled = false; };
        // While closing, "close" is sent each tick until the reply drops "waiting". A reply
        // without "closed" lets the user stay, which restores normal use. Any exception stops the
        // timer and forces the window shut.
        timer.Tick += (s, e) => { try {
            if (closing) { Dictionary<string, object> state = Call(new { op = "close" });
                if (state.ContainsKey("waiting")) return;
                timer.Stop();
                if (!state.ContainsKey("closed") && MessageBox.Show(Local("任务列表保存失败。仍要退出吗？", "Could not save the task list. Exit anyway?"), "Aown", MessageBoxButtons.YesNo) != DialogResult.Yes) { closing = false; view.Enabled = true; timer.Start(); return; }
                closed = true; Close(); }
            else Call(new { op = "tick" });
        } catch (Exception error) { timer.Stop(); MessageBox.Show(error.Message); closed = true; Close(); } };
    }
    /// <summary>
    /// Used for both browsers. Both get no host objects, accelerator keys, devtools, pop-ups or
    /// permissions. The local page keeps web messages but loses its context menu and status bar.
    /// The remote page loses web messages and may only load http or https addresses.
    /// </summary>
    static void Restrict(CoreWebView2 core, bool local) {
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsWebMessageEnabled = local;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = !local;
        core.Settings.IsStatusBarEnabled = !local;
        core.NewWindowRequested += (s, e) => e.Handled = true;
        core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
        bool first = true;
        // For the local page only the first navigation may pass, and only a data:text/html URI
        // such as NavigateToString produces. Reloads and links away are cancelled.
        core.NavigationStarting += (s, e) => { e.Cancel = local ? (!first || !e.Uri.StartsWith("data:text/html;", StringComparison.OrdinalIgnoreCase)) : !WebUrl(e.Uri); first = false; };
    }
    static bool WebUrl(string link) {
        Uri value; return Uri.TryCreate(link, UriKind.Absolute, out value)
            && (value.Scheme == "http" || value.Scheme == "https") && value.UserInfo.Length == 0;
    }
    /// <summary>
    /// The UI profile folder is separate from the verification one, so the two never share cookies
    /// or storage.
    /// </summary>
    async void Init(object sender, EventArgs args) {
        try {
            CoreWebView2Environment environment = await CoreWebView2Environment
                .CreateAsync(null, Path.Combine(profile, "UI"), null);
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = view.CoreWebView2;
            Restrict(core, true);
            core.DownloadStarting += (s, e) => e.Cancel = true;
            core.WebMessageReceived += Receive;
            // Logs every crash. An exited browser or renderer process closes the window unless a
            // save is already in progress.
            core.ProcessFailed += (s, e) => {
                Diagnose("UI " + e.ProcessFailedKind + " " + e.Reason + " exit=" + e.ExitCode);
                if (!closing && (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                    || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)) Close();
            };
            using (StreamReader reader = new StreamReader(typeof(Desktop).Assembly.GetManifestResourceStream("app.html"))) {
                // In English mode the page's lang attribute is rewritten. In Chinese mode Local
                // returns the same text, so the Replace changes nothing.
                core.NavigateToString(reader.ReadToEnd().Replace("lang=\"zh-CN\"", Local("lang=\"zh-CN\"", "lang=\"en\"")));
            }
        } catch (Exception error) {
            // The HResult is logged for diagnosis, and the window closes after the message.
            Diagnose("Init " + error.GetType().Name + " " + error.HResult);
            if (!IsDisposed) { MessageBox.Show(Local("无法启动 WebView2，请检查运行时。\n", "Could not start WebView2. Check the runtime.\n") + error.Message); Close(); }
        }
    }
    /// <summary>
    /// Maps engine phase names to display text, and an unknown phase is shown as it is.
    /// </summary>
    static string PhaseLabel(string phase) {
        switch (phase) {
            case "queued": return Local("待开始", "Queued");
            case "downloading": return Local("下载中", "Downloading");
            case "paused": return Local("已暂停", "Paused");
            case "complete": return Local("已完成", "Completed");
            case "failed": return Local("失败", "Failed");
            case "cancelled": return Local("已取消", "Cancelled");
            default: return phase;
        }
    }
    /// <summary>
    /// Serializes the command, adds a NUL and dispatches it, then scans the reply up to its NUL,
    /// copies it and decodes it. It returns null for an unchanged reply outside closing; otherwise
    /// it updates the title and posts the JSON to the page.
    /// </summary>
    Dictionary<string, object> Call(object cmd) {
        IntPtr pointer = aown_dispatch(Encoding.UTF8.GetBytes(serializer.Serialize(cmd) + "\0")); int length = 0;
        while (Marshal.ReadByte(pointer, length) != 0) length++;
        byte[] bytes = new byte[length]; Marshal.Copy(pointer, bytes, 0, length);
        string json = Encoding.UTF8.GetString(bytes);
        if (json == last && !closing) return null;
        Dictionary<string, object> state = serializer.Deserialize<Dictionary<string, object>>(json);
        if (state.ContainsKey("jobs")) {
            jobs = (IList)state["jobs"];
            if (jobs.Count > 0) {
                // The title describes the job at "selected". For example, total 200 and received
                // 50 give 25.0%, and total 0 gives 0%.
                var job = (Dictionary<string, object>)jobs[(int)state["selected"]];
                double total = Convert.ToDouble(job["total"]);
                double percent = total > 0 ? 100 * Convert.ToDouble(job["received"]) / total : 0;
                string phase = PhaseLabel((string)job["phase"]);
                int connections = Convert.ToInt32(job["connections"]);
                // For example: "Aown | Downloading | 25.0% | 4 connections".
                Text = string.Format("Aown | {0} | {1:F1}% | {2} {3}",
                    phase, percent, connections,
                    Local("个连接", connections == 1 ? "connection" : "connections"));
            } else Text = "Aown";
        }
        // While closing, nothing is posted and last stays unchanged, since the view is disabled.
        if (!closing) { view.CoreWebView2.PostWebMessageAsJson(json); last = json; }
        return state;
    }
    protected virtual void CopyText(string value) { Clipboard.SetText(value); }
    /// <summary>
    /// Accepts only messages from the about:blank document that NavigateToString creates, and
    /// ignores everything while closing.
    /// </summary>
    void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        if (closing || e.Source != "about:blank") return;
        try {
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            string op = (string)data["op"];
            if (!ready) {
                // Before ready only "init" reaches the engine. An error reply throws, and the
                // catch below then closes the window.
                if (op != "init") return;
                Dictionary<string, object> state = Call(data);
                if (state.ContainsKey("error")) throw new Exception(Local("任务读取失败：", "Could not load tasks: ") + state["error"]);
                ready = true; timer.Start(); OnReady();
                // The command-line link is added only after init, so it joins the loaded list.
                if (guiArgs.Length == 2) Call(new { op = "add", url = guiArgs[0], path = guiArgs[1], start = true });
                if (inbox != null) Listen();
                return;
            }
            // After startup the page cannot re-run init or trigger close; closing goes only
            // through the window.
            if (op == "close" || op == "init") return;
            if (op == "verify") { Verify((string)data["url"]); return; }
            if (op == "copy") { CopyText((string)data["value"]);
                // Echoes "source" back, so the page can mark which item was copied.
                if (data.ContainsKey("source")) view.CoreWebView2.PostWebMessageAsJson(
                    serializer.Serialize(new { copied = data["source"] })); return; }
            if (op == "paste") { view.CoreWebView2.PostWebMessageAsJson(
                serializer.Serialize(new { clip = Clipboard.GetText() })); return; }
            if (op == "folder") {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) view.CoreWebView2.PostWebMessageAsJson(
                        serializer.Serialize(new { folder = dialog.SelectedPath }));
                }
                return;
            }
            // The index refers to jobs from the latest reply. An out-of-range index throws, and
            // the catch shows the message.
            if (op == "open" || op == "delete" || op == "reveal") {
                var selected = (Dictionary<string, object>)jobs[(int)data["index"]];
                string target = (string)selected["path"];
                if (op == "reveal") {
                    string folder = Path.GetDirectoryName(target);
                    if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(Local("保存目录不存在", "Save folder does not exist"));
                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true, Verb = "open" });
                    return;
                }
                // Only a completed job whose file exists can be opened, after confirmation. This
                // never reaches the engine.
                if (op == "open") { if ((string)selected["phase"] == "complete" && File.Exists(target) && MessageBox.Show(this, Local("使用系统默认程序打开？请确认文件来源可信。\n", "Open with the default app? Only open files from trusted sources.\n") + target, "Aown", MessageBoxButtons.YesNo) == DialogResult.Yes) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); return; }
                // Delete needs a Yes, with No as the default button, before falling through to the
                // engine.
                if (MessageBox.Show(this, Local("删除此任务的临时文件和断点？已完成文件会保留。\n", "Delete temporary files and resume data for this task? Completed files will be kept.\n") + target, "Aown", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            // Cleared so the engine's reply is posted even if it matches the previous one.
            last = "";
            Call(data);
        } catch (Exception error) { MessageBox.Show(this, error.Message, "Aown"); if (!ready) Close(); }
    }
    /// <summary>
    /// Returns the chosen path, or null on cancel. OverwritePrompt is off because Verify refuses
    /// existing files itself.
    /// </summary>
    protected virtual string ChooseTarget(Form owner, string origin, string proposed) {
        using (SaveFileDialog dialog = new SaveFileDialog()) {
            // An unparsable origin throws here, and the caller's catch cancels the download.
            dialog.Title = Local("确认下载 · ", "Confirm download · ") + new Uri(origin).Host;
            dialog.FileName = Path.GetFileName(proposed);
            dialog.InitialDirectory = Path.GetDirectoryName(proposed);
            dialog.RestoreDirectory = true; dialog.OverwritePrompt = false;
            return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
        }
    }
    /// <summary>
    /// Opens a non-modal window owned by this form, so the main window's FormClosing closes it
    /// first. Every such window uses the same Verification profile folder, and each accepts one
    /// active download at a time.
    /// </summary>
    async void Verify(string url) {
        if (!WebUrl(url)) { MessageBox.Show(Local("请填写 HTTP 或 HTTPS 地址", "Enter an HTTP or HTTPS URL.")); return; }
        Form win = new Form { Text = Local("Aown · 网页验证", "Aown · Online verification"), Width = 940, Height = 720, StartPosition = FormStartPosition.CenterParent };
        WebView2 browser = new WebView2 { Dock = DockStyle.Fill, AllowExternalDrop = false };
        TextBox address = new TextBox { Dock = DockStyle.Top, ReadOnly = true, Text = url };
        Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(4) };
        Button copyStatus = new Button { Dock = DockStyle.Right, Width = 95, Text = Local("复制信息", "Copy info") };
        TextBox status = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Text = Local("验证窗口使用独立会话。下载由 WebView2 管理，请核对来源后保存。", "Separate session. WebView2 manages downloads. Check the source before saving.") };
        // The download this window accepted. It blocks a second download and guards closing.
        CoreWebView2DownloadOperation active = null;
        win.Icon = Icon;
        // Answering No keeps the window open, which also stops the main window from closing.
        win.FormClosing += (s, e) => { if (active != null && active.State == CoreWebView2DownloadState.InProgress) { if (MessageBox.Show(win, Local("下载仍在进行，取消并关闭？", "A download is in progress. Cancel it and close this window?"), "Aown", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) active.Cancel(); else e.Cancel = true; } };
        copyStatus.Click += (s, e) => { try { CopyText(status.Text); copyStatus.Text = Local("已复制", "Copied"); } catch (Exception error) { MessageBox.Show(win, error.Message, "Aown"); } };
        status.TextChanged += (s, e) => copyStatus.Text = Local("复制信息", "Copy info");
        bar.Controls.Add(status); bar.Controls.Add(copyStatus); win.Controls.Add(browser); win.Controls.Add(address); win.Controls.Add(bar); win.Show(this);
        try {
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "Verification"), null);
            // The user may close the window during either await.
            if (win.IsDisposed) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (win.IsDisposed) return;
            CoreWebView2 core = browser.CoreWebView2;
            Restrict(core, false); core.SourceChanged += (s, e) => address.Text = core.Source;
            core.DownloadStarting += (s, e) => {
                // A second download while one is running is cancelled without notice.
                if (active != null && active.State == CoreWebView2DownloadState.InProgress) { e.Cancel = true; return; }
                // Refuses non-http or non-https sources and HTML responses, such as a check page
                // returned instead of a file.
                if (!WebUrl(e.DownloadOperation.Uri) || (e.DownloadOperation.MimeType ?? "").StartsWith("text/html", StringComparison.OrdinalIgnoreCase)) {
                    e.Cancel = true;
                    status.Text = Local("返回的是网页或不支持的链接，未保存为文件。请从官方页面发起下载。", "This link returned a web page or is unsupported. Nothing was saved. Download from the official page.");
                    return;
                }
                // The deferral holds the decision open while the dialog runs after this handler
                // returns, and finally completes it on every path.
                CoreWebView2Deferral deferral = e.GetDeferral();
                win.BeginInvoke((Action)delegate() {
                    try {
                        try {
                            string destination = ChooseTarget(win, e.DownloadOperation.Uri, e.ResultFilePath);
                            if (destination == null) { e.Cancel = true; return; }
                            // Relative or existing destinations are refused, so nothing is
                            // overwritten.
                            if (!Path.IsPathRooted(destination) || File.Exists(destination)) {
                                e.Cancel = true; status.Text = Local("目标已存在或路径无效，未开始下载。", "The destination exists or the path is invalid. Download cancelled."); return;
                            }
                            // Writes to ".aown-" plus 32 hex digits and the same extension in the
                            // target folder, so a partial file never carries the final name. For
                            // example, C:\D\app.apk becomes C:\D\.aown-…apk.
                            string temp = Path.Combine(Path.GetDirectoryName(destination), ".aown-" + Guid.NewGuid().ToString("N") + Path.GetExtension(destination));
                            e.ResultFilePath = temp; e.Handled = true; active = e.DownloadOperation;
                            e.Cancel = false; status.Text = Local("下载中，请保持窗口开启。", "Downloading. Keep this window open.");
                            // Integer division, so 1536 bytes shows as 1 KB.
                            e.DownloadOperation.BytesReceivedChanged += (o, a) => { if (!win.IsDisposed) status.Text = Local("已下载 ", "Downloaded ") + e.DownloadOperation.BytesReceived / 1024 + Local(" KB，请保持窗口开启。", " KB. Keep this window open."); };
                            e.DownloadOperation.StateChanged += (o, a) => {
                                if (e.DownloadOperation.State == CoreWebView2DownloadState.Completed) {
                                    try {
                                        // A .apk file must begin with the expected four-byte
                                        // header value. Otherwise the temporary file is kept and
                                        // its path shown.
                                        if (destination.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
                                            using (BinaryReader reader = new BinaryReader(File.OpenRead(temp)))
                                                if (reader.ReadUInt32() != 0x04034b50) throw new InvalidDataException(Local("不是有效的 APK 文件头", "Invalid APK header"));
                                        // Move throws if the destination appeared meanwhile, and
                                        // the temporary file is then left in place.
                                        File.Move(temp, destination); if (!win.IsDisposed) status.Text = Local("已下载到 ", "Saved to ") + destination;
                                    } catch (Exception error) { if (!win.IsDisposed) status.Text = error.Message + Local(" 临时文件：", " Temporary file: ") + temp; }
                                } else if (!win.IsDisposed) status.Text = Local("下载状态：", "Download status: ") + e.DownloadOperation.State;
                            };
                        }
                        catch (Exception error) { e.Cancel = true; status.Text = error.Message; }
                    } finally { deferral.Complete(); }
                });
            };
            // Navigates only after every handler is attached, so the first page already runs under
            // the restrictions.
            core.Navigate(url);
        } catch (Exception error) { if (!win.IsDisposed) status.Text = error.Message; }
    }
}
