/*
 * Hosts a WebView2 page served from the local app folder under a virtual https host and gives page
 * script a promise-based bridge object for desktop work. A page call posts an id and an action
 * name; OnWebMessage checks the sender's origin, dispatches to the audit, file-choosing, memory,
 * capture or scripted-action method, and PostReply sends the result or error back under the same
 * id so the injected script can settle the waiting promise. Hardware audits come from a PowerShell
 * script with a 60 second limit, or from WMI and GlobalMemoryStatusEx in RunNativeAudit when
 * IsStoreEdition is set. A capture executable must pass ChoosePresentMon's checks, which store its
 * path in a field, before RunPresentMonCapture will start it. When a result file path is given,
 * the window runs a self-test once the page loads, writes the outcome there and exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrineVik.FrameTruth
{
    /// <summary>
    /// A form whose only control is one WebView2 filling the client area; every desktop action
    /// reaches it through web messages from that view.
    /// </summary>
    internal sealed class FrameTruthWindow : Form
    {
        /// <summary>
        /// Must match the host mapped in InitializeBrowser and the host IsTrustedAppUri accepts;
        /// the trailing slash lets "index.html" be appended directly.
        /// </summary>
        private const string AppOrigin = "https://app.frametruth.local/";
        /// <summary>
        /// A compile-time switch: when true, RunAudit builds the audit in-process and no PowerShell
        /// process is started.
        /// </summary>
        private const bool IsStoreEdition = false;
        /// <summary>
        /// Spliced into DesktopBridgeScript inside the frozen object literal; its leading newline
        /// and trailing comma keep that literal valid at the splice point, and each method it adds
        /// maps to an action name OnWebMessage dispatches.
        /// </summary>
        private const string DesktopCaptureBridge = @"
    choosePresentMon: () => invoke('choosePresentMon'), runPresentMonCapture: options => invoke('runPresentMonCapture', options),";
		/// <summary>
		/// Registered to run in every document before page script. Each call takes a string id from
		/// a counter, keeps its resolve and reject in pending, and posts {id, action, options}; a
		/// reply whose id is not pending is ignored, and one with ok false rejects with its error
		/// text or a fallback. defineProperty leaves the property non-writable and
		/// non-configurable, and the object is frozen, so page script cannot swap the methods.
		/// </summary>
		private const string DesktopBridgeScript = @"
(() => {
  const pending = new Map(); let sequence = 0;
  chrome.webview.addEventListener('message', event => {
    const message = event.data || {}; const request = pending.get(message.id);
    if (!request) return; pending.delete(message.id);
    message.ok ? request.resolve(message.result) : request.reject(new Error(message.error || 'Desktop action failed.'));
  });
  const invoke = (action, options) => new Promise((resolve, reject) => {
    const id = String(++sequence); pending.set(id, { resolve, reject }); chrome.webview.postMessage({ id, action, options });
  });
  Object.defineProperty(window, 'frameTruthDesktop', { value: Object.freeze({
    chooseAudit: () => invoke('chooseAudit'), runAudit: () => invoke('runAudit'),
" + DesktopCaptureBridge + @"
    runSupportedAction: options => invoke('runSupportedAction', options), getLiveMemory: () => invoke('getLiveMemory'), platform: 'windows'
  }) });
})();";

        /// <summary>
        /// Created in the constructor, but its CoreWebView2 is only usable after
        /// EnsureCoreWebView2Async completes in InitializeBrowser; the handlers that use it are
        /// attached after that point.
        /// </summary>
        private readonly WebView2 browser;
        /// <summary>
        /// One serializer shared by message parsing, replies and the parsing of script output,
        /// including the work run on pool threads.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// The "app" folder under the executable's base directory; it is both the root served by
        /// the virtual host and the location of FrameTruth.ps1.
        /// </summary>
        private readonly string appFolder;
        /// <summary>
        /// When non-blank, the window runs RunSmokeTest after loading and writes "passed" or
        /// "failed: " plus a message to this path.
        /// </summary>
        private readonly string smokeResultPath;
        /// <summary>
        /// Set only by ChoosePresentMon after every check passes; RunPresentMonCapture refuses to
        /// run while it is blank or the file no longer exists. It lasts only as long as the window.
        /// </summary>
        private string presentMonExecutable;

        /// <summary>
        /// Managed mirror of MEMORYSTATUSEX. Being a class, it is passed by reference with [In,
        /// Out] so Windows fills the fields in place; the field order must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MemoryStatus
        {
            /// <summary>
            /// The native call requires the size field to be preset; two 4-byte fields plus seven
            /// 8-byte fields give 64 bytes.
            /// </summary>
            public uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
            /// <summary>
            /// Percent of physical memory in use, 0 to 100; GetLiveMemory returns it as
            /// used_percent.
            /// </summary>
            public uint MemoryLoad;
            public ulong TotalPhysical;
            public ulong AvailablePhysical;
            /// <summary>
            /// This is the current commit limit in bytes rather than the page file size;
            /// RunNativeAudit treats limit minus available as committed memory.
            /// </summary>
            public ulong TotalPageFile;
            public ulong AvailablePageFile;
            public ulong TotalVirtual;
            public ulong AvailableVirtual;
            public ulong AvailableExtendedVirtual;
        }

        /// <summary>
        /// Returns false on failure; both callers turn that into an exception instead of reading
        /// unfilled fields.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus status);

        /// <summary>
        /// WINTRUST_FILE_INFO and WINTRUST_DATA for WinVerifyTrust, which checks that the file's
        /// content still matches its Authenticode signature. The field order must match the
        /// native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFile
        {
            public uint Size;
            public string Path;
            /// <summary>
            /// Left zero so WinVerifyTrust opens the file by Path itself.
            /// </summary>
            public IntPtr Handle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            /// <summary>
            /// Selects which union member File points to; HasIntactSignature uses 1, a file-info
            /// pointer.
            /// </summary>
            public uint UnionChoice;
            public IntPtr File;
            /// <summary>
            /// Left zero, so no verification state is kept and nothing has to be closed after the
            /// call.
            /// </summary>
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Returns 0 only when the signature verifies; HasIntactSignature treats any other value as
        /// failure.
        /// </summary>
        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>
        /// Only builds the form; WebView setup is deferred to the Load event so it starts once the
        /// form is being shown.
        /// </summary>
        internal FrameTruthWindow(string smokeResultPath)
        {
            this.smokeResultPath = smokeResultPath;
            Text = "Frame Truth — PC Smoothness Lab";
            BackColor = Color.FromArgb(8, 11, 13);
            MinimumSize = new Size(390, 650);
            Size = new Size(1440, 960);
            StartPosition = FormStartPosition.CenterScreen;
            // Uses the icon associated with the running executable, so the window matches the
            // file's own icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            browser = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(browser);
            appFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
            // The async lambda cannot surface errors to Load, so InitializeBrowser catches
            // everything itself.
            Load += async (_, __) => await InitializeBrowser();
        }

        /// <summary>
        /// The order matters: environment, host mapping, settings, handlers and the bridge script
        /// are all in place before Source is set, so the first document already sees the bridge and
        /// origin checks. Any failure writes a result file and exits in self-test mode, otherwise
        /// shows a message box and closes the form.
        /// </summary>
        private async Task InitializeBrowser()
        {
            try
            {
                // A per-user profile folder kept apart from the app folder, so the extracted app
                // files are not mixed with browser data.
                string userData = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "BrineVik", "Frame Truth", "WebView2");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await browser.EnsureCoreWebView2Async(environment);
                // DenyCors serves the folder to the app's own pages while refusing cross-origin
                // requests for these files.
                browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
    				"app.frametruth.local", appFolder, CoreWebView2HostResourceAccessKind.DenyCors);
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
                browser.CoreWebView2.WebMessageReceived += OnWebMessage;
                browser.CoreWebView2.NewWindowRequested += OnNewWindow;
                browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
                // Awaited before navigation so the script is registered before the first document
                // is created.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(DesktopBridgeScript);
                // Both locals stay null unless a self-test is requested, which also skips the
                // waiting below.
                EventHandler<CoreWebView2NavigationCompletedEventArgs> onNavigationComplete = null;
                TaskCompletionSource<bool> navigation = null;
                if (!string.IsNullOrWhiteSpace(smokeResultPath))
                {
                    navigation = new TaskCompletionSource<bool>();
                    onNavigationComplete = delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
                    {
                        // TrySet is used because the source may already be completed when a later
                        // navigation fires this handler again.
                        if (args.IsSuccess) navigation.TrySetResult(true);
                        else navigation.TrySetException(new Exception("WebView navigation failed: " + args.WebErrorStatus));
                    };
                    browser.CoreWebView2.NavigationCompleted += onNavigationComplete;
                }
                browser.Source = new Uri(AppOrigin + "index.html");
                if (navigation != null)
                {
                    // If the 30 second delay finishes first, the navigation task was not completed
                    // and the start is reported as a timeout.
                    Task completed = await Task.WhenAny(navigation.Task, Task.Delay(30000));
                    if (completed != navigation.Task) throw new Exception("WebView navigation timed out.");
                    // Awaiting again rethrows a navigation failure set through TrySetException.
                    await navigation.Task;
                    // The self-test starts only once the page has finished loading.
                    await RunSmokeTest();
                }
            }
            catch (Exception error)
            {
                // A self-test reports a failed start in its result file and exits, so no message
                // box waits for a user who is not there.
                if (!string.IsNullOrWhiteSpace(smokeResultPath)) { File.WriteAllText(smokeResultPath, "failed: " + error.Message); Application.Exit(); return; }
                // Interactive runs report the failure to the user and close the window instead of
                // leaving it blank.
                MessageBox.Show(
                    "Frame Truth could not start. Make sure Microsoft Edge WebView2 Runtime is installed and keep the extracted app folder together.\n\n" + error.Message,
                    "Frame Truth", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Runs script checks in order; ExecuteScriptAsync returns its result as JSON text, so a
        /// boolean comes back as "true" or "false" and each check tests that text. The first
        /// failing check throws and its message is written to the result file; the finally block
        /// exits the application whether the test passed or not.
        /// </summary>
        private async Task RunSmokeTest()
        {
            try
            {
                // Confirms the injected bridge exposes the audit and action methods and the page
                // has its action ledger list.
                string supported = await browser.CoreWebView2.ExecuteScriptAsync("Boolean(window.frameTruthDesktop && window.frameTruthDesktop.runAudit && window.frameTruthDesktop.runSupportedAction && document.querySelector('#actionLedgerList'))");
                if (!supported.Contains("true")) throw new Exception("Native desktop bridge is unavailable.");
                // Requires the demo button to be absent, both findings lists present and the
                // memory-finding renderer defined.
                string findings = await browser.CoreWebView2.ExecuteScriptAsync("(() => !document.querySelector('#demoBtn') && Boolean(document.querySelector('#liveFindingsList')) && Boolean(document.querySelector('#computerFindingsList')) && typeof renderLiveMemoryFinding === 'function')()");
                if (!findings.Contains("true")) throw new Exception("Truthful findings workflow is unavailable or simulated evidence remains.");
                // Clears the stored scale, sets scale 1, clicks the decrease button and expects
                // 0.9 both as body zoom and in localStorage, then expects reset to return zoom to
                // 1. This leaves the stored scale changed in the profile.
                string ui = await browser.CoreWebView2.ExecuteScriptAsync("(() => { const controls=['uiSizeDown','uiSizeStatus','uiSizeUp','uiSizeReset'].every(id => Boolean(document.getElementById(id))); localStorage.removeItem('frame-truth-ui-scale-v1'); applyUiScale(1); document.getElementById('uiSizeDown').click(); const reduced=document.body.style.zoom==='0.9' && localStorage.getItem('frame-truth-ui-scale-v1')==='0.9'; document.getElementById('uiSizeReset').click(); const reset=document.body.style.zoom==='1'; return controls && reduced && reset; })()");
                if (!ui.Contains("true")) throw new Exception("Adjustable interface sizing controls did not persist or reset correctly.");
                // Runs the same audit path the page uses, so the self-test covers the PowerShell
                // or native route.
                object scan = await RunAudit();
                // Searches the serialized result for the schema tag instead of walking the nested
                // dictionaries.
                if (!json.Serialize(scan).Contains("frame-truth-audit-v1")) throw new Exception("Native audit returned an unexpected result.");
                Dictionary<string, object> scanResult = scan as Dictionary<string, object>;
                if (scanResult == null || !scanResult.ContainsKey("audit")) throw new Exception("Native computer scan did not return an audit payload.");
                // The audit is inserted as a JSON literal, which is valid script, then rendered;
                // at least 10 scan cards, at least 2 findings and "CPU" in the parts grid are
                // required.
                string rendered = await browser.CoreWebView2.ExecuteScriptAsync("(() => { const audit=" + json.Serialize(scanResult["audit"]) + "; renderComputerScan(audit); renderScanFindings(audit); return !document.querySelector('#computerScanResults').hidden && document.querySelectorAll('.scan-card').length >= 10 && document.querySelectorAll('.scan-finding').length >= 2 && document.querySelector('#computerPartsGrid').textContent.includes('CPU'); })()");
                if (!rendered.Contains("true")) throw new Exception("Computer performance, health, and parts results did not render.");
                File.WriteAllText(smokeResultPath, "passed");
            }
            catch (Exception error)
            {
                File.WriteAllText(smokeResultPath, "failed: " + error.Message);
            }
            finally
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Async void event handler: a message from another origin or one that fails to parse is
        /// dropped with no reply, leaving the page's promise pending. Once id and action are read,
        /// every failure becomes an error reply under the same id.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
        {
            if (!IsTrustedAppUri(eventArgs.Source)) return;
            Dictionary<string, object> message;
            try { message = json.Deserialize<Dictionary<string, object>>(eventArgs.WebMessageAsJson); }
            catch { return; }
            // The bridge sends string ids, so converting to string keeps them equal to the keys in
            // the script's pending map; a missing id replies with "" which matches no pending
            // call.
            string id = message.ContainsKey("id") ? Convert.ToString(message["id"]) : "";
            string action = message.ContainsKey("action") ? Convert.ToString(message["action"]) : "";
            try
            {
                // The allow-list check runs before dispatch, so an unknown name never reaches the
                // final else branch.
                if (!IsSupportedDesktopAction(action)) throw new Exception("Unsupported desktop action.");
                object result;
                // The final else handles runSupportedAction; options that are not a JSON object
                // arrive as null.
                if (action == "runAudit") result = await RunAudit();
                else if (action == "chooseAudit") result = ChooseAudit();
                else if (action == "choosePresentMon") result = ChoosePresentMon();
                else if (action == "runPresentMonCapture") result = await RunPresentMonCapture(message.ContainsKey("options") ? message["options"] as Dictionary<string, object> : null);
                else if (action == "getLiveMemory") result = GetLiveMemory();
                else result = await RunSupportedAction(message.ContainsKey("options") ? message["options"] as Dictionary<string, object> : null);
                // The handler is raised on the UI thread and await resumes there, so the reply is
                // posted from the thread that owns the WebView.
                PostReply(id, true, result, null);
            }
            catch (Exception error) { PostReply(id, false, null, error.Message); }
        }

        /// <summary>
        /// Must stay in step with the dispatch chain in OnWebMessage and the method names in the
        /// bridge script.
        /// </summary>
        private static bool IsSupportedDesktopAction(string action)
        {
            return action == "runAudit" || action == "chooseAudit"
                || action == "runSupportedAction" || action == "getLiveMemory"
                || action == "choosePresentMon" || action == "runPresentMonCapture";
        }

        /// <summary>
        /// Returns {audit, name} from either path. The native path runs on the calling thread; the
        /// script path runs on a pool thread with a 60 second limit.
        /// </summary>
        private async Task<object> RunAudit()
        {
            if (IsStoreEdition) return RunNativeAudit();
            return await Task.Run(delegate {
                var script = Path.Combine(appFolder, "FrameTruth.ps1");
                // Bypass applies to this powershell process only; the script path is quoted so a
                // folder with spaces stays one argument.
                var info = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -Mode Audit") {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (var process = Process.Start(info)) {
                    // Both streams are read at once while the 60 second limit runs, so neither a
                    // full pipe nor a script that never closes its output can outlast it.
                    Task<string> outputReading = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorReading = process.StandardError.ReadToEndAsync();
                    // On timeout the process is killed and an error thrown; otherwise the exit
                    // code and both stream texts are read.
                    if (!process.WaitForExit(60000)) { process.Kill(); throw new Exception("The computer scan timed out."); }
                    string output = outputReading.Result;
                    string error = errorReading.Result;
                    // A non-zero exit uses the trimmed error text as the message, or a fixed
                    // fallback when the script wrote nothing there.
                    if (process.ExitCode != 0) throw new Exception(string.IsNullOrWhiteSpace(error) ? "The PC audit failed." : error.Trim());
                    // The script may print text before or after the JSON, so the payload is taken
                    // from the first opening brace to the last closing brace.
                    int start = output.IndexOf('{');
                    int end = output.LastIndexOf('}');
                    // end < start covers both a missing closing brace (-1) and a closing brace
                    // only before the first opening one; for "}{" start is 1 and end 0, so it is
                    // rejected.
                    if (start < 0 || end < start) throw new Exception("The audit result could not be read.");
                    var audit = json.DeserializeObject(output.Substring(start, end - start + 1));
                    // Wrapped in the same {audit, name} shape that RunNativeAudit and ChooseAudit
                    // return, so the page handles all three alike.
                    return new Dictionary<string, object> { { "audit", audit }, { "name", "Fresh Windows PC audit" } };
                }
            });
        }

        /// <summary>
        /// The WMI indexer throws for a property not in the result; this returns null instead so
        /// one missing field cannot fail the audit.
        /// </summary>
        private static object WmiValue(System.Management.ManagementBaseObject row, string name)
        {
            try { return row[name]; } catch { return null; }
        }

        /// <summary>
        /// Returns the first row, or null when the query has no rows or fails; callers supply a
        /// fallback for null.
        /// </summary>
        private static System.Management.ManagementBaseObject FirstWmi(string query)
        {
            try { using (var search = new System.Management.ManagementObjectSearcher(query)) { foreach (System.Management.ManagementBaseObject row in search.Get()) return row; } }
            catch {}
            return null;
        }

        /// <summary>
        /// Never throws: a row whose mapping fails is skipped, and a failing query returns whatever
        /// rows were mapped before it, possibly none.
        /// </summary>
        private static List<object> QueryWmi(string query, Func<System.Management.ManagementBaseObject, object> map)
        {
            var results = new List<object>();
            try {
                using (var search = new System.Management.ManagementObjectSearcher(query)) {
                    foreach (System.Management.ManagementBaseObject row in search.Get()) {
                        try { results.Add(map(row)); } catch {}
                    }
                }
            } catch {}
            return results;
        }

        /// <summary>
        /// Parses the value's string form; null or non-numeric text gives 0, so a WMI UInt64 of
        /// 17179869184 becomes 17179869184.0.
        /// </summary>
        private static double NumberOrZero(object value)
        {
            double parsed;
            return value != null && double.TryParse(Convert.ToString(value), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Builds the frame-truth-audit-v1 payload in-process. Only the memory status is required
        /// and throws on failure; each WMI part falls back to null, an empty list or an environment
        /// value, and fields this path does not measure are set to null or empty lists.
        /// </summary>
        private object RunNativeAudit()
        {
            // One timestamp is reused for every captured_at field so the findings and the audit
            // agree.
            DateTime now = DateTime.UtcNow;
            MemoryStatus status = new MemoryStatus();
            if (!GlobalMemoryStatusEx(status)) throw new Exception("Windows could not read physical-memory status.");
            System.Management.ManagementBaseObject os = FirstWmi("SELECT Caption,Version,LastBootUpTime FROM Win32_OperatingSystem");
            System.Management.ManagementBaseObject computer = FirstWmi("SELECT Manufacturer,Model,TotalPhysicalMemory FROM Win32_ComputerSystem");
            System.Management.ManagementBaseObject processor = FirstWmi("SELECT Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed FROM Win32_Processor");
            System.Management.ManagementBaseObject board = FirstWmi("SELECT Manufacturer,Product,Version FROM Win32_BaseBoard");
            System.Management.ManagementBaseObject bios = FirstWmi("SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate FROM Win32_BIOS");
            // Capacity in bytes divided by 2^30 and rounded to one decimal: 17179869184 gives
            // 16.0. Convert.ToString of a missing part number gives "", so Trim does not throw.
            var modules = QueryWmi("SELECT Manufacturer,PartNumber,Capacity,ConfiguredClockSpeed,Speed,DeviceLocator FROM Win32_PhysicalMemory", delegate(System.Management.ManagementBaseObject row) {
                return new Dictionary<string, object> {
                    { "manufacturer", WmiValue(row, "Manufacturer") }, { "part_number", Convert.ToString(WmiValue(row, "PartNumber")).Trim() },
                    { "capacity_gb", Math.Round(NumberOrZero(WmiValue(row, "Capacity")) / 1073741824.0, 1) },
                    { "configured_speed_mhz", WmiValue(row, "ConfiguredClockSpeed") }, { "rated_speed_mhz", WmiValue(row, "Speed") }, { "slot", WmiValue(row, "DeviceLocator") }
                };
            });
            // A resolution string is built only when both sides are positive: 2560 and 1440 give
            // "2560x1440", a missing side gives null.
            var gpus = QueryWmi("SELECT Name,DriverVersion,DriverDate,CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate FROM Win32_VideoController", delegate(System.Management.ManagementBaseObject row) {
                double horizontal = NumberOrZero(WmiValue(row, "CurrentHorizontalResolution"));
                double vertical = NumberOrZero(WmiValue(row, "CurrentVerticalResolution"));
                return new Dictionary<string, object> {
                    { "name", WmiValue(row, "Name") }, { "driver_version", WmiValue(row, "DriverVersion") }, { "driver_date", WmiValue(row, "DriverDate") },
                    { "current_resolution", horizontal > 0 && vertical > 0 ? ((int)horizontal).ToString() + "x" + ((int)vertical).ToString() : null },
                    { "current_refresh_hz", WmiValue(row, "CurrentRefreshRate") }
                };
            });
            // size_gb is 0 when the drive reports no size.
            var disks = QueryWmi("SELECT Model,InterfaceType,MediaType,Size,Status FROM Win32_DiskDrive", delegate(System.Management.ManagementBaseObject row) {
                return new Dictionary<string, object> {
                    { "model", WmiValue(row, "Model") }, { "interface", WmiValue(row, "InterfaceType") }, { "media_type", WmiValue(row, "MediaType") },
                    { "size_gb", Math.Round(NumberOrZero(WmiValue(row, "Size")) / 1073741824.0, 1) }, { "status", WmiValue(row, "Status") }
                };
            });
            // The WHERE clause keeps only enabled physical adapters; Speed is in bits per second,
            // so 1000000000 becomes 1000 Mbps.
            var network = QueryWmi("SELECT Name,Manufacturer,NetConnectionID,Speed FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True AND NetEnabled=True", delegate(System.Management.ManagementBaseObject row) {
                return new Dictionary<string, object> {
                    { "name", WmiValue(row, "Name") }, { "manufacturer", WmiValue(row, "Manufacturer") }, { "connection", WmiValue(row, "NetConnectionID") },
                    { "speed_mbps", Math.Round(NumberOrZero(WmiValue(row, "Speed")) / 1000000.0, 0) }
                };
            });
            var sound = QueryWmi("SELECT Name,Manufacturer,Status FROM Win32_SoundDevice", delegate(System.Management.ManagementBaseObject row) {
                return new Dictionary<string, object> {
                    { "name", WmiValue(row, "Name") }, { "manufacturer", WmiValue(row, "Manufacturer") }, { "status", WmiValue(row, "Status") }
                };
            });
            // Only ready fixed drives are listed, and a drive that throws while being read is
            // skipped. free_percent guards zero size; 50 GB free of 500 GB gives 10.0.
            var drives = new List<object>();
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                try {
                    if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;
                    drives.Add(new Dictionary<string, object> {
                        { "drive", drive.Name.TrimEnd('\\') }, { "file_system", drive.DriveFormat },
                        { "size_gb", Math.Round(drive.TotalSize / 1073741824.0, 1) },
                        { "free_gb", Math.Round(drive.AvailableFreeSpace / 1073741824.0, 1) },
                        { "free_percent", drive.TotalSize > 0 ? Math.Round((drive.AvailableFreeSpace * 100.0) / drive.TotalSize, 1) : 0 }
                    });
                } catch {}
            }
            // Bytes divided by 2^20 give megabytes.
            double availableMb = status.AvailablePhysical / 1048576.0;
            // Committed memory is the commit limit minus what is still available: 32 GB limit with
            // 4 GB available gives 28 GB, or 87.5 percent, under the 90 percent warning.
            double commitUsed = status.TotalPageFile - status.AvailablePageFile;
            double committedPercent = status.TotalPageFile > 0 ? (commitUsed * 100.0) / status.TotalPageFile : 0;
            var warnings = new List<object>();
            // The 2048 MB and 90 percent thresholds also set the memory finding's severity and
            // title and safe_next_action below, so they must change together.
            if (availableMb < 2048) warnings.Add("Less than 2 GB physical memory is immediately available. Recover headroom before measuring a game.");
            if (committedPercent >= 90) warnings.Add("Committed memory is above 90 percent. Restart and retest before benchmarking.");
            // Warns for each listed drive under 10 percent free; 49.9 GB free of 500 GB (9.98
            // percent) triggers it.
            foreach (object drive in drives) {
                Dictionary<string, object> drivePayload = drive as Dictionary<string, object>;
                if (drivePayload != null && Convert.ToDouble(drivePayload["free_percent"]) < 10) warnings.Add(Convert.ToString(drivePayload["drive"]) + " has less than 10 percent free space.");
            }
            // The memory finding is measured and depends on the thresholds above; the performance
            // finding is fixed at verify and not_tested because no benchmark runs here.
            var findings = new List<object> { new Dictionary<string, object> { { "severity", availableMb < 2048 || committedPercent >= 90 ? "warning" : "ok" }, { "category", "Memory" }, { "title", availableMb < 2048 || committedPercent >= 90 ? "Memory pressure needs review" : "No severe memory-pressure threshold crossed" }, { "evidence", Math.Round(committedPercent, 1) + "% committed; " + Math.Round(availableMb, 0) + " MB available." }, { "meaning", "This is a current Windows memory snapshot, not a RAM stability test." }, { "next_action", "Repeat the scan after a clean restart, then capture the same game route three times." }, { "rule_id", "AUDIT-MEMORY-01" }, { "evidence_state", "measured" }, { "source", "Windows GlobalMemoryStatusEx" }, { "captured_at", now.ToString("o") } }, new Dictionary<string, object> { { "severity", "verify" }, { "category", "Performance" }, { "title", "Gameplay performance requires a measured capture" }, { "evidence", "The inventory scan does not run a game benchmark." }, { "meaning", "Hardware identity cannot prove FPS, frame pacing, temperature, or throttling." }, { "next_action", "Capture the same 60-90 second route three times and change one variable only." }, { "rule_id", "AUDIT-PERFORMANCE-02" }, { "evidence_state", "not_tested" }, { "source", "Frame Truth scan scope disclosure" }, { "captured_at", now.ToString("o") } } };
            // Uses the WMI caption and version when available, else the runtime's OS version
            // string; Trim removes the space left when one part is missing.
            string windows = os == null ? Environment.OSVersion.VersionString : (Convert.ToString(WmiValue(os, "Caption")) + " " + Convert.ToString(WmiValue(os, "Version"))).Trim();
            // Processor name and logical count fall back to the environment when WMI returns
            // nothing. displays reuses the same gpus list object.
            var system = new Dictionary<string, object> {
                { "cpu", processor == null ? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") : WmiValue(processor, "Name") },
                { "cpu_details", new Dictionary<string, object> { { "cores", processor == null ? null : WmiValue(processor, "NumberOfCores") }, { "logical_processors", processor == null ? Environment.ProcessorCount : WmiValue(processor, "NumberOfLogicalProcessors") }, { "max_clock_mhz", processor == null ? null : WmiValue(processor, "MaxClockSpeed") }, { "manufacturer", processor == null ? null : WmiValue(processor, "Manufacturer") } } },
                { "manufacturer", computer == null ? null : WmiValue(computer, "Manufacturer") }, { "model", computer == null ? null : WmiValue(computer, "Model") },
                { "motherboard", new Dictionary<string, object> { { "manufacturer", board == null ? null : WmiValue(board, "Manufacturer") }, { "product", board == null ? null : WmiValue(board, "Product") }, { "version", board == null ? null : WmiValue(board, "Version") } } },
                { "bios", new Dictionary<string, object> { { "manufacturer", bios == null ? null : WmiValue(bios, "Manufacturer") }, { "version", bios == null ? null : WmiValue(bios, "SMBIOSBIOSVersion") }, { "release_date", bios == null ? null : WmiValue(bios, "ReleaseDate") } } },
                { "memory_modules", modules }, { "installed_memory_gb", Math.Round(status.TotalPhysical / 1073741824.0, 1) },
                { "gpus", gpus }, { "displays", gpus }, { "drives", drives }, { "physical_disks", disks }, { "physical_disk_health", new List<object>() },
                { "network_adapters", network }, { "sound_devices", sound }, { "problem_devices", new List<object>() }, { "battery", null },
                { "active_power_plan", "Not tested by the Store-safe scan" }, { "uptime_hours", null }
            };
            // Health values here are fixed placeholders and limitation text, apart from the
            // findings list built above.
            var health = new Dictionary<string, object> { { "defender", new Dictionary<string, object> { { "available", false }, { "reason", "Security-provider status is not tested by the Store-safe scan." } } }, { "secure_boot_enabled", null }, { "pending_reboot", false }, { "last_windows_hotfix", null }, { "temperature_status", "Unavailable. Frame Truth does not estimate temperatures." }, { "limitations", new List<object> { "A software scan cannot physically inspect parts or guarantee that hardware is healthy.", "The Store-safe scan does not launch scripts, change settings, or estimate unavailable sensors.", "A warning is evidence for a follow-up test, not a final diagnosis." } }, { "findings", findings } };
            // The schema tag is checked by ChooseAudit and the self-test, and ChooseAudit also
            // requires the memory, games and warnings keys present here. Commit values are raw
            // bytes, while available_mb is rounded megabytes.
            var audit = new Dictionary<string, object> { { "schema", "frame-truth-audit-v1" }, { "captured_at", now.ToString("o") }, { "computer", Environment.MachineName }, { "windows", windows }, { "system", system }, { "games", new List<object>() }, { "top_processes", new List<object>() }, { "memory", new Dictionary<string, object> { { "available_mb", Math.Round(availableMb, 0) }, { "committed_bytes", commitUsed }, { "commit_limit_bytes", status.TotalPageFile }, { "commit_percent", Math.Round(committedPercent, 1) }, { "cache_bytes", null }, { "pool_nonpaged_bytes", null }, { "pool_paged_bytes", null } } }, { "warnings", warnings }, { "reliability", new Dictionary<string, object> { { "window_days", 0 }, { "whea_events", new List<object>() }, { "application_crashes", new List<object>() } } }, { "health", health }, { "safe_next_action", availableMb < 2048 || committedPercent >= 90 ? "Restart Windows, scan again, then capture a repeatable game route." : "Capture a repeatable 60-90 second frame-time trace." } };
            return new Dictionary<string, object> { { "audit", audit }, { "name", "Fresh Windows PC audit" } };
        }

        /// <summary>
        /// Takes a fresh snapshot on each call; megabyte values are left unrounded and used_percent
        /// is the native load figure.
        /// </summary>
        private object GetLiveMemory()
        {
            MemoryStatus status = new MemoryStatus();
            if (!GlobalMemoryStatusEx(status)) throw new Exception("Windows could not read physical-memory status.");
            return new Dictionary<string, object> { { "captured_at", DateTime.UtcNow.ToString("o") }, { "total_mb", status.TotalPhysical / 1048576.0 }, { "available_mb", status.AvailablePhysical / 1048576.0 }, { "used_percent", status.MemoryLoad } };
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, which the page receives as a successful reply
        /// with a null result. Files over 10 MB (10485760 bytes) are refused before reading; only
        /// the schema tag and the memory, games and warnings keys are checked, not their contents.
        /// </summary>
        private object ChooseAudit()
        {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "Choose a Frame Truth audit";
                dialog.Filter = "Frame Truth audit (*.json)|*.json";
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                FileInfo info = new FileInfo(dialog.FileName);
                if (info.Length > 10485760) throw new Exception("The audit file is larger than 10 MB.");
                Dictionary<string, object> audit = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dialog.FileName));
                if (audit == null || !audit.ContainsKey("schema") || Convert.ToString(audit["schema"]) != "frame-truth-audit-v1" || !audit.ContainsKey("memory") || !audit.ContainsKey("games") || !audit.ContainsKey("warnings")) throw new Exception("The selected file is not a valid Frame Truth audit.");
                return new Dictionary<string, object> { { "audit", audit }, { "name", Path.GetFileName(dialog.FileName) } };
            }
        }

        /// <summary>
        /// Returns null on cancel. Only the file name goes back to the page; the full path stays in
        /// presentMonExecutable.
        /// </summary>
        private object ChoosePresentMon()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose the official PresentMon console executable";
                dialog.Filter = "PresentMon executable (*.exe)|*.exe";
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                FileInfo selected = new FileInfo(dialog.FileName);
                // The checks run from cheapest to most costly: file name, then size, then
                // signature, then chain and content. A file failing an early check never
                // reaches the network revocation lookup.
                if (!selected.Name.StartsWith("PresentMon", StringComparison.OrdinalIgnoreCase) || !selected.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new Exception("Choose an official PresentMon console executable whose filename begins with PresentMon.");
                // The size must lie between 102400 bytes and 262144000 bytes.
                if (selected.Length < 100 * 1024 || selected.Length > 250 * 1024 * 1024) throw new Exception("The selected PresentMon executable has an unexpected size.");
                X509Certificate signature;
                // CreateFromSignedFile throws for an unsigned file; the message is replaced with
                // one the page can show.
                try { signature = X509Certificate.CreateFromSignedFile(selected.FullName); }
                catch { throw new Exception("PresentMon must have a valid Intel Authenticode signature."); }
                X509Certificate2 certificate = new X509Certificate2(signature);
                // Revocation is checked online for every certificate but the root, which can
                // require network access.
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                // The signer's common name must be Intel Corporation, the chain must build to a
                // trusted root, and the file's content must still match its signature.
                if (!string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), "Intel Corporation", StringComparison.OrdinalIgnoreCase) || !chain.Build(certificate) || !HasIntactSignature(selected.FullName)) throw new Exception("PresentMon must have a valid Intel Authenticode signature and trusted certificate chain.");
                // Stored only after every check passes; a later failed choice leaves the earlier
                // path in place.
                presentMonExecutable = selected.FullName;
                return new Dictionary<string, object> { { "name", selected.Name } };
            }
        }

        /// <summary>
        /// TrustData needs a pointer to TrustFile, so the file info is marshalled into unmanaged
        /// memory. DestroyStructure frees the marshalled path string before FreeHGlobal frees the
        /// block, on success or failure. Returns true only for a zero result.
        /// </summary>
        private static bool HasIntactSignature(string path)
        {
            IntPtr file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            try {
                // false for fDeleteOld because the block is freshly allocated and holds nothing to
                // free yet.
                Marshal.StructureToPtr(new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = path }, file, false);
                // No user interface (2), no revocation lookup (0), because the chain check above
                // made it, and a file (1). The action is WINTRUST_ACTION_GENERIC_VERIFY_V2.
                TrustData data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1, File = file };
                Guid verify = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                return WinVerifyTrust(new IntPtr(-1), ref verify, ref data) == 0;
            }
            finally { Marshal.DestroyStructure(file, typeof(TrustFile)); Marshal.FreeHGlobal(file); }
        }

        /// <summary>
        /// Records a timed capture into a new CSV under Documents\Frame Truth\Captures and returns
        /// its name, path and full text. Requires a prior successful ChoosePresentMon.
        /// </summary>
        private async Task<object> RunPresentMonCapture(Dictionary<string, object> options)
        {
            if (string.IsNullOrWhiteSpace(presentMonExecutable) || !File.Exists(presentMonExecutable)) throw new Exception("Choose the official PresentMon console executable first.");
            int seconds = 60;
            string processName = "";
            // A missing key keeps 60, but an unparseable value makes TryParse set 0, which the
            // clamp below raises to 30.
            if (options != null && options.ContainsKey("seconds")) int.TryParse(Convert.ToString(options["seconds"]), out seconds);
            // Clamped to 30 to 180 seconds: "10" becomes 30 and "600" becomes 180.
            seconds = Math.Max(30, Math.Min(180, seconds));
            if (options != null && options.ContainsKey("processName")) processName = Convert.ToString(options["processName"]).Trim();
            // A name must end in .exe and contain no quotes, slashes, colons or wildcard
            // characters, so it stays one quoted argument: "game.exe" passes, "C:\game.exe" is
            // rejected.
            if (!string.IsNullOrWhiteSpace(processName) && (!processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || processName.IndexOfAny(new char[] { '"', '\'', '\\', '/', ':', '*', '?', '<', '>', '|' }) >= 0)) throw new Exception("The optional process name must be a Windows executable name such as game.exe.");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Frame Truth", "Captures");
            Directory.CreateDirectory(folder);
            // UTC time to the millisecond with dashes in place of colons, which are not allowed in
            // Windows file names.
            string output = Path.Combine(folder, "FrameTruth-" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss-fffZ") + ".csv");
            string arguments = "--output_file \"" + output + "\" --timed " + seconds + " --terminate_after_timed --no_console_stats";
            if (!string.IsNullOrWhiteSpace(processName)) arguments += " --process_name \"" + processName + "\"";
            await Task.Run(delegate {
                ProcessStartInfo info = new ProcessStartInfo(presentMonExecutable, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
                using (Process process = Process.Start(info)) {
                    Task<string> errorReading = process.StandardError.ReadToEndAsync();
                    // The limit is the capture length plus 30 seconds: 60 seconds gives 90000 ms.
                    if (!process.WaitForExit((seconds + 30) * 1000)) { process.Kill(); throw new Exception("PresentMon capture timed out."); }
                    string error = errorReading.Result;
                    if (process.ExitCode != 0) throw new Exception(string.IsNullOrWhiteSpace(error) ? "PresentMon capture failed." : error.Trim());
                }
            });
            FileInfo capture = new FileInfo(output);
            // The CSV must exist and hold 1 to 26214400 bytes, since its whole text is sent to the
            // page in the reply.
            if (!capture.Exists || capture.Length <= 0 || capture.Length > 25 * 1024 * 1024) throw new Exception("The capture was empty or larger than 25 MB.");
            return new Dictionary<string, object> { { "name", capture.Name }, { "path", capture.FullName }, { "csv", File.ReadAllText(capture.FullName) } };
        }

        /// <summary>
        /// Maps options.action to a script mode: preview runs Apply with -WhatIf, apply runs Apply,
        /// restore runs Restore; every mode passes -ConfirmApply and the fixed -Game value. Unlike
        /// RunAudit, the parsed JSON is returned without an {audit, name} wrapper, and the limit is
        /// 30 seconds.
        /// </summary>
        private async Task<object> RunSupportedAction(Dictionary<string, object> options)
        {
            string action = options != null && options.ContainsKey("action") ? Convert.ToString(options["action"]) : "";
            if (action != "preview" && action != "apply" && action != "restore") throw new Exception("Unsupported optimization action.");
            string script = Path.Combine(appFolder, "FrameTruth.ps1");
            string mode = action == "restore" ? "Restore" : "Apply";
            string arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -Mode " + mode + " -Game CrimsonDesert -ConfirmApply" + (action == "preview" ? " -WhatIf" : "");
            return await Task.Run(delegate {
                ProcessStartInfo info = new ProcessStartInfo("powershell.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process process = Process.Start(info)) {
                    Task<string> outputReading = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorReading = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(30000)) { process.Kill(); throw new Exception("The supported action timed out."); }
                    string output = outputReading.Result;
                    string error = errorReading.Result;
                    if (process.ExitCode != 0) throw new Exception(string.IsNullOrWhiteSpace(error) ? "The supported action failed." : error.Trim());
                    // Same brace slicing as RunAudit, so text printed around the JSON is ignored.
                    int start = output.IndexOf('{');
                    int end = output.LastIndexOf('}');
                    if (start < 0 || end < start) throw new Exception("The action result could not be read.");
                    return json.DeserializeObject(output.Substring(start, end - start + 1));
                }
            });
        }

        /// <summary>
        /// The keys id, ok, result and error are the ones the bridge script reads; this must run on
        /// the UI thread, which owns the WebView.
        /// </summary>
        private void PostReply(string id, bool ok, object result, string error)
        {
            Dictionary<string, object> payload = new Dictionary<string, object> { { "id", id }, { "ok", ok }, { "result", result }, { "error", error } };
            browser.CoreWebView2.PostWebMessageAsJson(json.Serialize(payload));
        }

        /// <summary>
        /// Every popup request is marked handled, so no new WebView window opens; only absolute
        /// https URLs are passed to the shell's default handler, and anything else is dropped.
        /// </summary>
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs eventArgs)
        {
            eventArgs.Handled = true;
            Uri uri;
            if (Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs eventArgs)
        {
            // Cancels any navigation away from the app origin, including links inside the page.
            if (!IsTrustedAppUri(eventArgs.Uri)) eventArgs.Cancel = true;
        }

        private static bool IsTrustedAppUri(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.Host, "app.frametruth.local", StringComparison.OrdinalIgnoreCase)
                && uri.IsDefaultPort;
        }
    }
}
