/*
 * Runs a WebView2 browser in a WinForms window that another process drives with one JSON object
 * per line over standard input and output. Main binds the standard handles to protocolInput and
 * protocolOutput, reads paired command-line options and runs the form. When the form is shown, it
 * can attach itself to a parent window, then starts a background thread that reads commands and
 * sets up the browser. Commands are passed to the UI thread and handled by ApplyCommand, and
 * browser events go back through Send. Each download waits for a download_reply command or a
 * 15-second timeout, which decides whether the manager takes it or the browser saves it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32.SafeHandles;
using Timer = System.Windows.Forms.Timer;

internal sealed class BrowserHost : Form {
  [DllImport("user32.dll")]
  static extern IntPtr SetParent(IntPtr child, IntPtr parent);
  [DllImport("user32.dll")]
  static extern int SetWindowLong(IntPtr window, int index, int value);
  [DllImport("user32.dll")]
  static extern bool SetProcessDpiAwarenessContext(IntPtr context);
  [DllImport("kernel32.dll")]
  static extern IntPtr GetStdHandle(int handle);
  /// <summary>
  /// Defaults to a writer that discards output, so Send does nothing when Main finds no usable
  /// standard output handle.
  /// </summary>
  static TextWriter protocolOutput = TextWriter.Null;
  /// <summary>
  /// An empty reader makes ReadCommands see end of input at once, so without a standard input
  /// handle the form closes itself.
  /// </summary>
  static TextReader protocolInput = new StringReader("");
  readonly WebView2 view = new WebView2();
  readonly string profile;
  readonly string downloads;
  readonly bool weMode;
  readonly IntPtr parentWindow;
  /// <summary>
  /// Keyed by the generated download id; entries leave only through CompleteDownload or FormClosed,
  /// both of which run on the UI thread.
  /// </summary>
  readonly Dictionary<string, PendingDownload> pending = new Dictionary<string, PendingDownload>();
  /// <summary>
  /// Holds downloads that the browser saves itself, until publish reports them as complete or
  /// interrupted.
  /// </summary>
  readonly Dictionary<string, CoreWebView2DownloadOperation> browserDownloads = new Dictionary<string, CoreWebView2DownloadOperation>();
  /// <summary>
  /// Set on the UI thread in FormClosed and read by the reader thread, so commands stop being
  /// forwarded once shutdown begins.
  /// </summary>
  bool closing;
  bool weQuotaEnabled;
  bool safetyEnabled;
  readonly List<string> safetyDomains = new List<string>();

  bool SafetyBlocked(string value) {
    Uri parsed;
    if (!safetyEnabled || !Uri.TryCreate(value, UriKind.Absolute, out parsed)) return false;
    string host = parsed.IdnHost.TrimEnd('.').ToLowerInvariant();
    foreach (string domain in safetyDomains)
      if (host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)) return true;
    return false;
  }

  /// <summary>
  /// The deferral keeps the browser's download decision open until CompleteDownload completes it,
  /// and Timer bounds how long that wait can last.
  /// </summary>
  sealed class PendingDownload {
    public CoreWebView2DownloadStartingEventArgs Args;
    public CoreWebView2Deferral Deferral;
    public Timer Timer;
  }

  /// <summary>
  /// The lock keeps each serialised message whole on its own line. Flushing after every write lets
  /// the manager see each message at once.
  /// </summary>
  static void Send(object message) {
    lock (typeof(BrowserHost)) {
      protocolOutput.WriteLine(new JavaScriptSerializer().Serialize(message));
      protocolOutput.Flush();
    }
  }

  /// <summary>
  /// Missing keys give "". Booleans become "True" or "False", which is why callers compare against
  /// "True".
  /// </summary>
  static string Field(Dictionary<string,object> data, string key) {
    object value;
    return data.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
  }

  static bool WebUrl(string value) {
    Uri parsed;
    return value.Length < 16384 && Uri.TryCreate(value, UriKind.Absolute, out parsed) &&
           (parsed.Scheme == "https" || parsed.Scheme == "http") && String.IsNullOrEmpty(parsed.UserInfo);
  }

  public BrowserHost(IntPtr parent, string profileDirectory, string downloadDirectory, bool offscreen, bool weAccountMode) {
    profile = profileDirectory;
    downloads = downloadDirectory;
    parentWindow = parent;
    weMode = weAccountMode;
    Text = "CalviTor Browser";
    // With no parent handle the form is a normal resizable window. With a parent handle it becomes
    // borderless so it can be embedded as a child.
    FormBorderStyle = parent == IntPtr.Zero ? FormBorderStyle.Sizable : FormBorderStyle.None;
    ShowInTaskbar = false;
    BackColor = Color.FromArgb(21, 24, 34);
    ClientSize = new Size(1000, 640);
    // Places the window far outside the visible desktop so the browser can render without being
    // seen.
    if (offscreen) { StartPosition = FormStartPosition.Manual; Location = new Point(-28000, -28000); }
    view.Dock = DockStyle.Fill;
    view.DefaultBackgroundColor = BackColor;
    Controls.Add(view);
    Shown += async (sender, args) => {
      if (parentWindow != IntPtr.Zero) {
        SetWindowLong(Handle, -16, unchecked((int)0x56000000)); // WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
        SetParent(Handle, parentWindow);
        // After re-parenting, Location is relative to the parent's client area, so Empty puts the
        // view at its top-left corner.
        Location = Point.Empty;
      }
      // Start reading BEFORE awaiting initialisation — if the host script
      // fails and the manager has closed the write end while we are awaiting,
      // EOF must still be observed so we self-exit instead of lingering.
      var reader = new Thread(ReadCommands);
      reader.IsBackground = true;
      reader.Start();
      await InitializeBrowser();
    };
    // Cancels each waiting download and completes its deferral so the browser is not left waiting
    // on a decision. The loop goes through a copy of the values before the dictionary is cleared.
    FormClosed += (sender, args) => {
      closing = true;
      foreach (PendingDownload item in new List<PendingDownload>(pending.Values)) {
        item.Timer.Stop(); item.Timer.Dispose(); item.Args.Cancel = true; item.Deferral.Complete();
      }
      pending.Clear();
      view.Dispose();
    };
  }

  /// <summary>
  /// Uses the profile directory as the browser's user data folder. Every handler is attached before
  /// "ready" is sent, and any failure along the way is reported only as
  /// runtime_initialization_failed.
  /// </summary>
  async Task InitializeBrowser() {
    try {
      Directory.CreateDirectory(profile);
      Directory.CreateDirectory(downloads);
      CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
      await view.EnsureCoreWebView2Async(environment);
      var core = view.CoreWebView2;
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.IsWebMessageEnabled = false;
      core.Settings.AreDevToolsEnabled = false;
      if (weMode) {
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
      }
      core.WebResourceResponseReceived += async (sender, args) => {
        // The origin and the enabled flag are checked again after the await, because clear_data or
        // a navigation can change them while the response body is still being read.
        if (weQuotaEnabled && WeQuotaReader.OfficialPage(core.Source) && WeQuotaReader.QuotaResponse(args.Request.Uri)) {
          try {
            object quota = await WeQuotaReader.ReadResponse(args.Response);
            if (quota != null && weQuotaEnabled && WeQuotaReader.OfficialPage(core.Source)) Send(new { type = "we_quota_response", quota = quota });
          } catch (Exception) { /* Quota responses may stream/cancel; the next sampled response may succeed. */ }
        }
      };
      core.NavigationStarting += OnNavigationStarting;
      core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs args) {
        Send(new { type = "navigation", url = core.Source, title = core.DocumentTitle, canBack = core.CanGoBack, canForward = core.CanGoForward,
          success = args.IsSuccess, error = args.IsSuccess ? "" : args.WebErrorStatus.ToString() });
      };
      core.DocumentTitleChanged += delegate { Send(new { type = "title", title = core.DocumentTitle }); };
      core.HistoryChanged += delegate { Send(new { type = "history", canBack = core.CanGoBack, canForward = core.CanGoForward }); };
      core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args) {
        // Handled stops any new window from opening. A permitted link loads in this view instead,
        // and a magnet link then goes through OnNavigationStarting, which reports it as a torrent.
        args.Handled = true;
        if (args.IsUserInitiated && (!weMode || WeQuotaReader.OfficialPage(args.Uri)) && (WebUrl(args.Uri) || args.Uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)))
          core.Navigate(args.Uri);
        else Send(new { type = "popup_blocked" });
      };
      // Every permission request is denied, and navigations with certificate errors are cancelled.
      core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs args) { args.State = CoreWebView2PermissionState.Deny; };
      core.ServerCertificateErrorDetected += delegate(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs args) { args.Action = CoreWebView2ServerCertificateErrorAction.Cancel; };
      // External protocol launches are always cancelled. Only magnet links are passed on to the
      // manager.
      core.LaunchingExternalUriScheme += delegate(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs args) { args.Cancel = true; if (args.Uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) Send(new { type = "torrent", url = args.Uri }); };
      core.DownloadStarting += DownloadStarting;
      core.ProcessFailed += delegate { Send(new { type = "browser_error", reason = "browser_process_failed" }); };
      Send(new { type = "ready", version = environment.BrowserVersionString, windowHandle = Handle.ToInt64(), parentHandle = parentWindow.ToInt64() });
    } catch (Exception) { Send(new { type = "browser_error", reason = "runtime_initialization_failed" }); }
  }

  /// <summary>
  /// The order of the checks matters. In weMode, any page that is not official and not about:blank
  /// is cancelled without a message, even a magnet link. After that come the safety filter, then
  /// magnet hand-off, then the scheme check. about:blank passes every check.
  /// </summary>
  void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args) {
    if (weMode && args.Uri != "about:blank" && !WeQuotaReader.OfficialPage(args.Uri)) { args.Cancel = true; return; }
    if (SafetyBlocked(args.Uri)) { args.Cancel = true; Send(new { type = "safety_blocked" }); return; }
    if (args.Uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) { args.Cancel = true; Send(new { type = "torrent", url = args.Uri }); return; }
    if (!WebUrl(args.Uri) && args.Uri != "about:blank") { args.Cancel = true; Send(new { type = "blocked_scheme" }); return; }
    Send(new { type = "loading", url = args.Uri });
  }

  /// <summary>
  /// Handled hides the browser's download UI, and the deferral keeps the download paused while the
  /// manager is asked. If there is no reply within 15000 ms, the timer calls CompleteDownload with
  /// accepted false, so the browser saves the file itself.
  /// </summary>
  void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args) {
    if (weMode) { args.Cancel = true; return; }
    if (SafetyBlocked(args.DownloadOperation.Uri)) { args.Cancel = true; Send(new { type = "safety_blocked" }); return; }
    string id = Guid.NewGuid().ToString("N");
    CoreWebView2Deferral deferral = args.GetDeferral(); args.Handled = true;
    Timer timer = new Timer { Interval = 15000 };
    pending[id] = new PendingDownload { Args = args, Deferral = deferral, Timer = timer };
    timer.Tick += delegate { CompleteDownload(id, false); };
    timer.Start();
    string suggested = Path.GetFileName(args.ResultFilePath);
    Send(new { type = "download", id = id, url = args.DownloadOperation.Uri, filename = suggested,
      mime = args.DownloadOperation.MimeType, referrer = view.CoreWebView2.Source, userAgent = view.CoreWebView2.Settings.UserAgent });
  }

  void CompleteDownload(string id, bool accepted) {
    PendingDownload item;
    // Unknown ids, replies that arrive after a timeout, and repeated replies are ignored here, so
    // each download is settled only once.
    if (!pending.TryGetValue(id, out item)) return;
    pending.Remove(id); item.Timer.Stop(); item.Timer.Dispose();
    // Accepted means the manager fetches the file, so the browser's own download is cancelled.
    if (accepted) item.Args.Cancel = true;
    else {
      item.Args.Cancel = false; item.Args.Handled = true;
      string name = Path.GetFileName(item.Args.ResultFilePath);
      if (String.IsNullOrWhiteSpace(name)) name = "download";
      string target = Path.Combine(downloads, name); int suffix = 1;
      // Avoids overwriting files. If "file.zip" exists, the target becomes "file (1).zip", then
      // "file (2).zip", and so on.
      while (File.Exists(target)) { target = Path.Combine(downloads, Path.GetFileNameWithoutExtension(name) + " (" + suffix + ")" + Path.GetExtension(name)); suffix++; }
      item.Args.ResultFilePath = target;
      TrackBrowserDownload(id, item.Args.DownloadOperation, target);
    }
    // The deferral is completed only after Cancel and ResultFilePath are set, so the browser acts
    // on the final decision.
    item.Deferral.Complete();
    Send(new { type = "handoff", id = id, accepted = accepted });
  }

  void TrackBrowserDownload(string id, CoreWebView2DownloadOperation operation, string target) {
    // last starts at MinValue, so the first progress event is published straight away.
    browserDownloads[id] = operation; DateTime last = DateTime.MinValue;
    Action publish = delegate {
      string state = operation.State == CoreWebView2DownloadState.Completed ? "complete" : operation.State == CoreWebView2DownloadState.Interrupted ? "interrupted" : "downloading";
      Send(new { type = "browser_transfer", id = id, name = Path.GetFileName(target),
        bytesReceived = operation.BytesReceived, totalBytes = operation.TotalBytesToReceive, state = state,
        reason = operation.InterruptReason.ToString() });
      if (state != "downloading") browserDownloads.Remove(id);
    };
    operation.BytesReceivedChanged += delegate {
      // Throttles progress reports to one every 250 ms. State changes are published without this
      // limit.
      if ((DateTime.UtcNow - last).TotalMilliseconds >= 250) { last = DateTime.UtcNow; publish(); }
    };
    operation.StateChanged += delegate { publish(); };
    publish();
  }

  /// <summary>
  /// Runs on a background thread. Lines over 65536 characters and lines that are not valid JSON are
  /// skipped. Each command is marshalled to the UI thread with BeginInvoke.
  /// </summary>
  void ReadCommands() {
    try {
      string line;
      while ((line = protocolInput.ReadLine()) != null && !closing) {
        if (line.Length > 65536) continue;
        Dictionary<string,object> command;
        try { command = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line); }
        catch (Exception) { continue; }
        if (IsDisposed || closing) break;
        BeginInvoke(new Action(delegate { ApplyCommand(command); }));
      }
    } catch (Exception) { /* Manager stopped or pipe was closed. */ }
    // Only close on EOF/pipe-error when not already closing AND not disposed.
    if (!closing && !IsDisposed) {
      try { BeginInvoke(new Action(Close)); }
      catch (InvalidOperationException) { /* Window handle already destroyed. */ }
    }
  }

  /// <summary>
  /// Runs on the UI thread as async void. The outer catch also covers failures after an await,
  /// reporting them as browser_command_failed.
  /// </summary>
  async void ApplyCommand(Dictionary<string,object> command) {
    try {
      string action = Field(command, "action");
      if (action == "safety_filter") {
        // Replaces the whole list on each call. Entries are lowercased and capped at 512, and any
        // further domains are ignored.
        safetyEnabled = Field(command,"enabled") == "True"; safetyDomains.Clear();
        object value;
        if (command.TryGetValue("domains", out value) && value is IEnumerable)
          foreach (object domain in (IEnumerable)value) if (safetyDomains.Count < 512) safetyDomains.Add(Convert.ToString(domain).ToLowerInvariant());
      } else if (action == "close") Close();
      else if (action == "resize") {
        int width; int height;
        // Non-numeric sizes are ignored. Values are clamped to 1..16000, so a width of 20000
        // becomes 16000 and -5 becomes 1.
        if (Int32.TryParse(Field(command, "width"), out width) && Int32.TryParse(Field(command, "height"), out height))
          ClientSize = new Size(Math.Max(1, Math.Min(16000, width)), Math.Max(1, Math.Min(16000, height)));
      } else {
        // Every later command needs the browser core, so these commands are dropped until
        // initialisation finishes.
        CoreWebView2 core = view.CoreWebView2; if (core == null) return;
        if (action == "navigate" && WebUrl(Field(command, "url"))){if (!weMode || WeQuotaReader.OfficialPage(Field(command,"url"))) core.Navigate(Field(command, "url"));}
        else if (action == "back" && core.CanGoBack) core.GoBack();
        else if (action == "forward" && core.CanGoForward) core.GoForward();
        else if (action == "reload") core.Reload();
        else if (action == "stop") core.Stop();
        else if (action == "downloads") core.OpenDefaultDownloadDialog();
        else if (action == "clear_data") {
          // Quota reporting is turned off first, so no response from the old session is sent while
          // cookies, DOM storage and the disk cache are cleared.
          weQuotaEnabled = false;
          try { core.Stop(); await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllDomStorage | CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.DiskCache);
            core.Navigate("about:blank"); Send(new { type = "data_cleared", ok = true }); }
          catch (Exception) { Send(new { type = "data_cleared", ok = false }); }
        }
        else if (action == "download_reply") CompleteDownload(Field(command, "id"), Field(command, "accepted") == "True");
        else if (action == "we_quota") {
          // Turns on response sampling only in weMode. The script result comes back as a JSON
          // string, which is parsed before it is forwarded.
          weQuotaEnabled = weMode;
          if (!weMode || !WeQuotaReader.OfficialPage(core.Source)) { Send(new { type = "we_quota", quota = new { status = "wrong_origin" } }); return; }
          string observed = await core.ExecuteScriptAsync(WeQuotaReader.Script);
          Send(new { type = "we_quota", quota = new JavaScriptSerializer().DeserializeObject(observed) });
        }
        else if (action == "capture") {
          string path = Field(command, "path");
          // Only rooted paths are written, and File.Create overwrites any existing file.
          // "captured" is sent even when nothing was written.
          if (Path.IsPathRooted(path)) using (FileStream file = File.Create(path)) await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
          Send(new { type = "captured" });
        }
      }
    } catch (Exception) { Send(new { type = "browser_error", reason = "browser_command_failed" }); }
  }

  [STAThread]
  static int Main(string[] args) {
    // -10 and -11 are the standard input and output handle ids, and -1 is the invalid-handle
    // value. The wrappers do not own these handles, so closing the streams does not close them.
    IntPtr input = GetStdHandle(-10), output = GetStdHandle(-11);
    if (output != IntPtr.Zero && output != new IntPtr(-1))
      protocolOutput = new StreamWriter(new FileStream(new SafeFileHandle(output, false), FileAccess.Write), new UTF8Encoding(false));
    if (input != IntPtr.Zero && input != new IntPtr(-1))
      protocolInput = new StreamReader(new FileStream(new SafeFileHandle(input, false), FileAccess.Read), Encoding.UTF8);
    // Reports the installed runtime version and exits with 0, or exits with 2 when no runtime is
    // found.
    if (args.Length == 1 && args[0] == "--check-runtime") {
      try { Send(new { type = "runtime", version = CoreWebView2Environment.GetAvailableBrowserVersionString() }); return 0; }
      catch (Exception) { Send(new { type = "runtime_missing" }); return 2; }
    }
    var options = new Dictionary<string,string>();
    // Arguments are read as key/value pairs, so flags such as --offscreen need a following value
    // to be seen, and a trailing unpaired argument is ignored.
    for (int index = 0; index + 1 < args.Length; index += 2) options[args[index]] = args[index + 1];
    // Exit code 3 means a required directory option is missing.
    if (!options.ContainsKey("--profile") || !options.ContainsKey("--downloads")) return 3;
    // An unparsable --parent value leaves 0, so the window runs standalone.
    long parent = 0; if (options.ContainsKey("--parent")) Int64.TryParse(options["--parent"], out parent);
    // Requests per-monitor (v2) DPI awareness. Older systems without this function simply skip it.
    try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
    catch (EntryPointNotFoundException) { /* Older Windows versions lack this entry point. */ }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // weMode is on only when --service is exactly "we".
    Application.Run(new BrowserHost(new IntPtr(parent), options["--profile"], options["--downloads"], options.ContainsKey("--offscreen"),
      options.ContainsKey("--service") && options["--service"] == "we"));
    return 0;
  }
}
