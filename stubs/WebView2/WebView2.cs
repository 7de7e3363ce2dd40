// Stand-in for Microsoft.Web.WebView2 (Core and WinForms) on machines without the Edge WebView2
// Runtime. Only the types and members that Frame Truth uses are here. The work is handed to
// Debian's Chromium over the DevTools protocol: Chromium runs as an app window laid over the
// control, the virtual host is served from the mapped folder through Fetch interception, and
// chrome.webview is a binding plus a script added before the project's own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        /// <summary>
        /// This stub never sets this, so it always reads Unknown, unlike WebView2, which reports
        /// the specific error of a failed navigation.
        /// </summary>
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    /// <summary>
    /// These settings are stored but never read in this stub, so they change nothing, unlike
    /// WebView2, where they turn DevTools, context menus, the status bar and zoom on or off.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        /// <summary>
        /// The browserExecutableFolder argument is ignored in this stub, unlike WebView2, which
        /// loads the runtime from that folder when one is given.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2
    {
        private const string Binding = "__webviewPost";
        /// <summary>
        /// chrome.webview as the page sees it. Links that would open a new window and window.open
        /// are turned into requests to the host, which raises NewWindowRequested instead.
        /// </summary>
        private const string WebViewScript = @"
(() => {
  const post = message => window." + Binding + @"(JSON.stringify(message)); const listeners = [];
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: data => post({ kind: 'message', json: JSON.stringify(data) }),
    addEventListener: (type, listener) => { if (type === 'message') listeners.push(listener); }
  };
  Object.defineProperty(window, '__webviewDeliver', { value: data => listeners.forEach(listener => listener({ data })) });
  window.open = url => { post({ kind: 'open', json: new URL(url, location.href).href }); return null; };
  document.addEventListener('click', event => {
    const link = event.target.closest && event.target.closest('a[target=_blank]');
    if (link) { event.preventDefault(); window.open(link.href); }
  }, true);
})();";

        private readonly Control owner;
        private readonly Process chromium;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private int sequence;
        private object windowId;
        private string mappedHost;
        private string mappedFolder;
        // A document the mapped folder lacks was answered with 404, so its load is not a success.
        private bool documentMissing;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        private CoreWebView2(Control owner, Process chromium)
        {
            this.owner = owner;
            this.chromium = chromium;
        }

        internal static async Task<CoreWebView2> StartAsync(Control owner, CoreWebView2Environment environment)
        {
            string userData = environment.UserDataFolder;
            Directory.CreateDirectory(userData);
            // Chromium writes its DevTools port here once it listens; a file left by an earlier
            // run would point at a dead port.
            string portFile = Path.Combine(userData, "DevToolsActivePort");
            File.Delete(portFile);
            Process chromium = Process.Start(new ProcessStartInfo("chromium", "--remote-debugging-port=0 --user-data-dir=\"" + userData + "\" --app=data:text/html, --no-sandbox --test-type --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync") { UseShellExecute = false });
            var core = new CoreWebView2(owner, chromium);
            try
            {
                string page = null;
                for (int attempt = 0; page == null; attempt++)
                {
                    if (attempt == 300 || chromium.HasExited) throw new Exception("Chromium did not open its DevTools port.");
                    await Task.Delay(100);
                    if (!File.Exists(portFile)) continue;
                    string[] port = File.ReadAllLines(portFile);
                    if (port.Length < 2) continue;
                    using (WebClient client = new WebClient { Proxy = null })
                    {
                        foreach (Dictionary<string, object> target in core.json.Deserialize<List<Dictionary<string, object>>>(client.DownloadString("http://127.0.0.1:" + port[0] + "/json/list")))
                            if (Convert.ToString(target["type"]) == "page") page = Convert.ToString(target["webSocketDebuggerUrl"]);
                    }
                }
                await core.socket.ConnectAsync(new Uri(page), CancellationToken.None);
                _ = core.Receive();
                await core.Send("Page.enable");
                await core.Send("Runtime.enable");
                await core.Send("Runtime.addBinding", new { name = Binding });
                await core.AddScriptToExecuteOnDocumentCreatedAsync(WebViewScript);
                await core.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } });
                core.windowId = (await core.Send("Browser.getWindowForTarget"))["windowId"];
                return core;
            }
            catch
            {
                core.Close();
                throw;
            }
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // No CORS header is ever sent, which is what DenyCors asks for.
            mappedHost = hostName;
            mappedFolder = folderPath;
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Convert.ToString((await Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"]);
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            Dictionary<string, object> reply = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            Dictionary<string, object> result = (Dictionary<string, object>)reply["result"];
            // As in WebView2, the answer is JSON text, and "null" for undefined or an exception.
            return reply.ContainsKey("exceptionDetails") || !result.ContainsKey("value") ? "null" : json.Serialize(result["value"]);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Post("Runtime.evaluate", new { expression = "window.__webviewDeliver(" + webMessageAsJson + ")" });
        }

        internal void Navigate(string uri)
        {
            Post("Page.navigate", new { url = uri });
        }

        internal void Place(System.Drawing.Rectangle screen)
        {
            Post("Browser.setWindowBounds", new { windowId, bounds = new { left = screen.X, top = screen.Y, width = screen.Width, height = screen.Height } });
        }

        internal void Close()
        {
            try { if (!chromium.HasExited) chromium.Kill(); } catch (InvalidOperationException) { }
            socket.Dispose();
        }

        private async Task<Dictionary<string, object>> Send(string method, object parameters = null)
        {
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (pending)
            {
                id = ++sequence;
                pending[id] = reply;
            }
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new object() } }));
            // A WebSocket takes one send at a time.
            await sending.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            Dictionary<string, object> message = await reply.Task;
            if (message.ContainsKey("error")) throw new Exception(method + ": " + json.Serialize(message["error"]));
            return (Dictionary<string, object>)message["result"];
        }

        private void Post(string method, object parameters)
        {
            Send(method, parameters).ContinueWith(sent => sent.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        private async Task Receive()
        {
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    Dictionary<string, object> received = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    TaskCompletionSource<Dictionary<string, object>> reply = null;
                    if (received.ContainsKey("id"))
                        lock (pending) { if (pending.TryGetValue(Convert.ToInt32(received["id"]), out reply)) pending.Remove(Convert.ToInt32(received["id"])); }
                    if (reply != null) reply.TrySetResult(received);
                    else if (received.ContainsKey("method")) OnEvent(Convert.ToString(received["method"]), (Dictionary<string, object>)received["params"]);
                }
            }
            catch (Exception) { }
            // Chromium has gone, so no request still waiting can be answered.
            lock (pending)
            {
                foreach (var reply in pending.Values) reply.TrySetException(new Exception("Chromium has closed."));
                pending.Clear();
            }
        }

        private void OnEvent(string method, Dictionary<string, object> parameters)
        {
            if (method == "Fetch.requestPaused") OnRequestPaused(parameters);
            else if (method == "Runtime.bindingCalled" && Convert.ToString(parameters["name"]) == Binding) OnBindingCalled(parameters);
            else if (method == "Page.loadEventFired") OnUiThread(delegate { NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !documentMissing }); });
        }

        private void OnRequestPaused(Dictionary<string, object> parameters)
        {
            string requestId = Convert.ToString(parameters["requestId"]);
            string url = Convert.ToString(((Dictionary<string, object>)parameters["request"])["url"]);
            if (Convert.ToString(parameters["resourceType"]) != "Document")
            {
                Answer(requestId, url);
                return;
            }
            // A document request is a navigation: the host may cancel it before anything loads.
            OnUiThread(delegate
            {
                var args = new CoreWebView2NavigationStartingEventArgs { Uri = url };
                NavigationStarting?.Invoke(this, args);
                if (args.Cancel) Post("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
                else documentMissing = !Answer(requestId, url);
            });
        }

        private bool Answer(string requestId, string url)
        {
            Uri uri = new Uri(url);
            if (mappedFolder == null || !string.Equals(uri.Host, mappedHost, StringComparison.OrdinalIgnoreCase))
            {
                Post("Fetch.continueRequest", new { requestId });
                return true;
            }
            string file = Path.Combine(mappedFolder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            if (!File.Exists(file))
            {
                Post("Fetch.fulfillRequest", new { requestId, responseCode = 404, body = "" });
                return false;
            }
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string type = extension == ".html" ? "text/html" : extension == ".js" ? "text/javascript" : extension == ".css" ? "text/css" : "application/octet-stream";
            Post("Fetch.fulfillRequest", new { requestId, responseCode = 200, responseHeaders = new[] { new { name = "Content-Type", value = type } }, body = Convert.ToBase64String(File.ReadAllBytes(file)) });
            return true;
        }

        private async void OnBindingCalled(Dictionary<string, object> parameters)
        {
            // A malformed call, or one from a document that is already gone, is dropped.
            try
            {
                Dictionary<string, object> call = json.Deserialize<Dictionary<string, object>>(Convert.ToString(parameters["payload"]));
                string value = Convert.ToString(call["json"]);
                if (Convert.ToString(call["kind"]) == "open")
                {
                    OnUiThread(delegate { NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = value }); });
                    return;
                }
                // The source is read from the calling document itself, which page script cannot fake.
                Dictionary<string, object> location = await Send("Runtime.evaluate", new { expression = "location.href", contextId = parameters["executionContextId"], returnByValue = true });
                string source = Convert.ToString(((Dictionary<string, object>)location["result"])["value"]);
                OnUiThread(delegate { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = value }); });
            }
            catch (Exception) { }
        }

        private void OnUiThread(MethodInvoker action)
        {
            // WebView2 raises its events on the UI thread; a window already gone gets none.
            try { owner.BeginInvoke(action); } catch (InvalidOperationException) { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                // Before the core exists, this stub only stores the Uri, unlike the WebView2
                // control, where setting Source starts initialization and then navigates.
                if (CoreWebView2 != null) CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            // A null environment throws here in this stub, unlike WebView2, which then creates a
            // default environment.
            CoreWebView2 = await CoreWebView2.StartAsync(this, environment);
            // Chromium's app window follows the control on the screen.
            EventHandler place = delegate { CoreWebView2.Place(RectangleToScreen(ClientRectangle)); };
            FindForm().LocationChanged += place;
            SizeChanged += place;
            place(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            // Chromium ends with the window.
            if (CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
