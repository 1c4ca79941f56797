/*
 * Stand-in for the WebView2 browser control, whose runtime does not exist off Windows; it has only the
 * members that aown.exe uses and renders no HTML. The control lists each message posted to the page and
 * has an input line: with web messages on, a line of JSON and Enter arrive as a message from the page at
 * about:blank; with them off, the line is an address to navigate to. Navigate fetches over HTTP, shows an
 * HTML answer as text and hands any other answer to DownloadStarting, then saves it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2ProcessFailedReason { Unexpected }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    /// <summary>
    /// Only IsWebMessageEnabled is read in this stub; the other settings are stored and change
    /// nothing, while WebView2 applies them to the page.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
        public CoreWebView2ProcessFailedReason Reason { get; internal set; }
        public int ExitCode { get; internal set; }
    }
    public class CoreWebView2SourceChangedEventArgs : EventArgs {}
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }
    public class CoreWebView2Deferral {
        internal readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        public void Complete() { done.TrySetResult(true); }
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        internal CoreWebView2Deferral deferral;
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public string ResultFilePath { get; set; }
        public CoreWebView2Deferral GetDeferral() { return deferral = new CoreWebView2Deferral(); }
    }
    public class CoreWebView2DownloadOperation {
        internal readonly CancellationTokenSource stop = new CancellationTokenSource();
        public string Uri { get; internal set; }
        public string MimeType { get; internal set; }
        public long BytesReceived { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> BytesReceivedChanged, StateChanged;
        public void Cancel() { stop.Cancel(); }
        /// <summary>
        /// Copies the body to path, raising the progress and state events; a failure or Cancel ends
        /// it Interrupted.
        /// </summary>
        internal async Task Save(HttpResponseMessage response, string path) {
            try {
                using (Stream body = await response.Content.ReadAsStreamAsync())
                using (FileStream file = File.Create(path)) {
                    byte[] buffer = new byte[81920];
                    for (int read; (read = await body.ReadAsync(buffer, 0, buffer.Length, stop.Token)) > 0;) {
                        await file.WriteAsync(buffer, 0, read);
                        BytesReceived += read;
                        BytesReceivedChanged?.Invoke(this, null);
                    }
                }
                State = CoreWebView2DownloadState.Completed;
            } catch (Exception) { State = CoreWebView2DownloadState.Interrupted; }
            StateChanged?.Invoke(this, null);
        }
    }
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }
    public class CoreWebView2 {
        readonly Action<string> show;
        internal CoreWebView2(Action<string> show) { this.show = show; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        /// <summary>
        /// This stub never raises NewWindowRequested, PermissionRequested or ProcessFailed, which
        /// WebView2 raises when a page opens a window, asks for a permission or loses a browser
        /// process.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public void PostWebMessageAsJson(string json) { show(json); }
        bool Starting(string uri) {
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            return !e.Cancel;
        }
        public void NavigateToString(string html) {
            Starting("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html)));
        }
        internal void Type(string line) {
            if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this,
                new CoreWebView2WebMessageReceivedEventArgs { Source = "about:blank", WebMessageAsJson = line });
            else Navigate(line);
        }
        public async void Navigate(string uri) {
            if (!Starting(uri)) return;
            try {
                using (HttpClient client = new HttpClient())
                using (HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)) {
                    string mime = response.Content.Headers.ContentType?.MediaType ?? "";
                    if (mime.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)) {
                        show(await response.Content.ReadAsStringAsync());
                        Source = uri;
                        SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
                        return;
                    }
                    CoreWebView2DownloadStartingEventArgs e = new CoreWebView2DownloadStartingEventArgs {
                        DownloadOperation = new CoreWebView2DownloadOperation { Uri = uri, MimeType = mime },
                        ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads",
                            Path.GetFileName(response.RequestMessage.RequestUri.LocalPath))
                    };
                    DownloadStarting?.Invoke(this, e);
                    if (e.deferral != null) await e.deferral.done.Task;
                    if (e.Cancel) return;
                    if (!e.Handled) show("Download: " + e.ResultFilePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(e.ResultFilePath));
                    await e.DownloadOperation.Save(response, e.ResultFilePath);
                }
            } catch (Exception error) { show(error.Message); }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        readonly ListBox page = new ListBox { HorizontalScrollbar = true, IntegralHeight = false, Dock = DockStyle.Fill };
        readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };
        public WebView2() {
            Controls.Add(page); Controls.Add(input);
            input.KeyDown += (s, e) => {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                string line = input.Text; input.Clear();
                CoreWebView2.Type(line);
            };
        }
        public bool AllowExternalDrop { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// The environment is ignored here, and the task is already complete when it returns,
        /// unlike WebView2, which starts the browser from the environment before it completes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(text => {
                foreach (string line in text.Split('\n')) page.TopIndex = page.Items.Add(line.TrimEnd('\r'));
            });
            return Task.FromResult(0);
        }
    }
}
