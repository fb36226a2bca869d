// Stand-in for the WebView2 runtime and its NuGet package Microsoft.Web.WebView2, compiled off Windows in its place.
// A browser without rendering or JavaScript that loads pages itself with HttpWebRequest; it holds only what src/ uses.
// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS with --host-resolver-rules="MAP host address:port" sends that host's requests
// to the address over plain HTTP, while every URL the code sees stays as it was.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
  /// <summary>
  /// The WinForms control makes one CoreWebView2 on its first EnsureCoreWebView2Async. Load follows
  /// each redirect itself, raising NavigationStarting and WebResourceResponseReceived for every
  /// hop, and then either commits the page to its own history list or hands an attachment response
  /// to a download operation. The real runtime does all of this inside its browser process.
  /// </summary>
  public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled, ErrorHttpInvalidServerResponse }
  public enum CoreWebView2PermissionState { Deny }
  public enum CoreWebView2ServerCertificateErrorAction { Cancel }
  public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
  public enum CoreWebView2DownloadInterruptReason { None, NetworkFailed }
  public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
  [Flags] public enum CoreWebView2BrowsingDataKinds { AllDomStorage = 1, Cookies = 2, DiskCache = 4 }

  public class CoreWebView2Settings {
    public bool AreHostObjectsAllowed = true, IsWebMessageEnabled = true, AreDevToolsEnabled = true;
    public bool IsPasswordAutosaveEnabled, IsGeneralAutofillEnabled = true, AreDefaultContextMenusEnabled = true;
    public string UserAgent = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in";
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; public CoreWebView2WebErrorStatus WebErrorStatus; }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool IsUserInitiated, Handled; }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State; }
  public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs { public CoreWebView2ServerCertificateErrorAction Action; }
  public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public string Uri; public bool Cancel; }
  public class CoreWebView2WebResourceRequest { public string Uri; }
  public class CoreWebView2WebResourceResponseView {
    public int StatusCode;
    internal Task<Stream> Content;
    public Task<Stream> GetContentAsync() { return Content; }
  }
  public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs {
    public CoreWebView2WebResourceRequest Request; public CoreWebView2WebResourceResponseView Response;
  }

  public class CoreWebView2Deferral {
    internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    public void Complete() { Done.TrySetResult(true); }
  }

  public class CoreWebView2DownloadStartingEventArgs : EventArgs {
    public CoreWebView2DownloadOperation DownloadOperation;
    public bool Cancel, Handled;
    public string ResultFilePath;
    internal CoreWebView2Deferral Deferral;
    public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
  }

  public class CoreWebView2DownloadOperation {
    public string Uri, MimeType;
    public long BytesReceived;
    public long? TotalBytesToReceive;
    public CoreWebView2DownloadState State;
    public CoreWebView2DownloadInterruptReason InterruptReason;
    public event EventHandler<object> BytesReceivedChanged, StateChanged;

    internal async Task Receive(HttpWebResponse response, string path) {
      try {
        using (response) using (Stream body = response.GetResponseStream()) using (FileStream file = File.Create(path)) {
          byte[] chunk = new byte[65536]; int count;
          while ((count = await body.ReadAsync(chunk, 0, chunk.Length)) > 0) {
            await file.WriteAsync(chunk, 0, count);
            BytesReceived += count;
            BytesReceivedChanged?.Invoke(this, null);
          }
        }
        State = CoreWebView2DownloadState.Completed;
      } catch (Exception) {
        State = CoreWebView2DownloadState.Interrupted; InterruptReason = CoreWebView2DownloadInterruptReason.NetworkFailed;
      }
      StateChanged?.Invoke(this, null);
    }
  }

  public class CoreWebView2Profile {
    internal CookieContainer Jar = new CookieContainer();
    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) {
      // Only the Cookies flag has an effect here, so AllDomStorage and DiskCache clear nothing,
      // unlike the real profile, which clears each kind asked for.
      if ((dataKinds & CoreWebView2BrowsingDataKinds.Cookies) != 0) Jar = new CookieContainer();
      return Task.FromResult(0);
    }
  }

  public class CoreWebView2Environment {
    internal readonly Dictionary<string, string> HostRules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string BrowserVersionString { get { return GetAvailableBrowserVersionString(); } }
    /// <summary>
    /// Always gives this fixed string, whereas the real method reports the installed runtime's
    /// version and throws when no runtime is found.
    /// </summary>
    public static string GetAvailableBrowserVersionString() { return "0.0.0.0-stand-in"; }

    /// <summary>
    /// browserExecutableFolder and options are ignored here, unlike the real method, which uses
    /// them to pick the runtime and its settings.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options) {
      Directory.CreateDirectory(userDataFolder);
      var environment = new CoreWebView2Environment();
      string arguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
      foreach (Match rule in Regex.Matches(arguments, "MAP (\\S+) ([^\\s\",]+)")) environment.HostRules[rule.Groups[1].Value] = rule.Groups[2].Value;
      return Task.FromResult(environment);
    }
  }

  public class CoreWebView2 {
    readonly WinForms.WebView2 view;
    readonly CoreWebView2Environment environment;
    readonly List<string> history = new List<string>();
    int current = -1, load;
    HttpWebRequest request;
    public readonly CoreWebView2Settings Settings = new CoreWebView2Settings();
    public readonly CoreWebView2Profile Profile = new CoreWebView2Profile();
    public string Source { get; private set; }
    public string DocumentTitle { get; private set; }
    public bool CanGoBack { get { return current > 0; } }
    public bool CanGoForward { get { return current < history.Count - 1; } }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
    public event EventHandler<object> DocumentTitleChanged, HistoryChanged;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    // Only a real engine or a page's JavaScript raises these.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
    public event EventHandler<object> ProcessFailed;

    internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment environment) {
      this.view = view; this.environment = environment;
      Source = DocumentTitle = "about:blank";
    }

    public void Navigate(string uri) { Load(uri, -1); }
    public void GoBack() { if (CanGoBack) Load(history[current - 1], current - 1); }
    public void GoForward() { if (CanGoForward) Load(history[current + 1], current + 1); }
    public void Reload() { Load(Source, current); }
    public void Stop() { request?.Abort(); }
    /// <summary>
    /// Does nothing here, while the real method opens the browser's download dialog.
    /// </summary>
    public void OpenDefaultDownloadDialog() { }
    /// <summary>
    /// The script is ignored here and the JSON text null always comes back, whereas the real method
    /// runs the script in the page and returns its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

    /// <summary>
    /// Draws the control itself, which shows title and address text at the control's size, instead
    /// of the rendered page that the real method captures.
    /// </summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) {
      using (var image = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height))) {
        view.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
        image.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
      }
      return Task.FromResult(0);
    }

    // Loads uri into the history entry given, or into a new one after the current entry when entry is -1.
    async void Load(string uri, int entry) {
      int id = ++load;
      request?.Abort();
      try {
        while (true) {
          var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
          NavigationStarting?.Invoke(this, starting);
          if (starting.Cancel) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
          if (uri == "about:blank") { Commit(uri, "", entry); return; }
          Uri target = new Uri(uri); string address;
          request = (HttpWebRequest)WebRequest.Create(environment.HostRules.TryGetValue(target.Host, out address) ? "http://" + address + target.PathAndQuery : uri);
          request.AllowAutoRedirect = false; request.UserAgent = Settings.UserAgent; request.CookieContainer = Profile.Jar;
          HttpWebResponse response;
          try { response = (HttpWebResponse)await request.GetResponseAsync(); }
          catch (WebException error) when (error.Response != null) { response = (HttpWebResponse)error.Response; }
          string disposition = response.Headers["Content-Disposition"] ?? "";
          bool attachment = (int)response.StatusCode < 300 && disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase);
          var body = new MemoryStream();
          if (!attachment) using (response) await response.GetResponseStream().CopyToAsync(body);
          byte[] page = body.ToArray();
          if (id != load) { response.Close(); return; }
          WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs {
            Request = new CoreWebView2WebResourceRequest { Uri = uri },
            Response = new CoreWebView2WebResourceResponseView { StatusCode = (int)response.StatusCode,
              Content = attachment ? Task.FromException<Stream>(new InvalidOperationException("A download's content is not kept.")) : Task.FromResult<Stream>(new MemoryStream(page)) } });
          string location = response.Headers["Location"];
          if ((int)response.StatusCode / 100 == 3 && location != null) { uri = new Uri(new Uri(uri), location).AbsoluteUri; continue; }
          if ((int)response.StatusCode >= 400) { Completed(false, CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse); return; }
          if (!attachment) {
            Match title = Regex.Match(Encoding.UTF8.GetString(page), "<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase);
            Commit(uri, title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : "", entry);
            return;
          }
          request = null;
          Match file = Regex.Match(disposition, "filename=\"?([^\";]+)", RegexOptions.IgnoreCase);
          var download = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation {
            Uri = uri, MimeType = response.ContentType, TotalBytesToReceive = response.ContentLength < 0 ? (long?)null : response.ContentLength } };
          download.ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads",
            file.Success ? file.Groups[1].Value.Trim() : Path.GetFileName(target.AbsolutePath));
          DownloadStarting?.Invoke(this, download);
          if (download.Deferral != null) await download.Deferral.Done.Task;
          if (download.Cancel) response.Close(); else await download.DownloadOperation.Receive(response, download.ResultFilePath);
          return;
        }
      } catch (Exception error) {
        if (id == load) Completed(false, Status(error as WebException));
      }
    }

    static CoreWebView2WebErrorStatus Status(WebException error) {
      switch (error?.Status) {
        case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
        case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
        case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
        case WebExceptionStatus.RequestCanceled: return CoreWebView2WebErrorStatus.OperationCanceled;
        default: return CoreWebView2WebErrorStatus.Unknown;
      }
    }

    void Commit(string uri, string title, int entry) {
      if (entry < 0) { history.RemoveRange(current + 1, history.Count - current - 1); history.Add(uri); current = history.Count - 1; }
      else history[current = entry] = uri;
      string before = DocumentTitle;
      Source = uri; DocumentTitle = title == "" ? uri : title;
      view.Invalidate();
      HistoryChanged?.Invoke(this, null);
      if (DocumentTitle != before) DocumentTitleChanged?.Invoke(this, null);
      Completed(true, CoreWebView2WebErrorStatus.Unknown);
    }

    void Completed(bool success, CoreWebView2WebErrorStatus status) {
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  using Microsoft.Web.WebView2.Core;

  // The control shows the page's title and address as text on its background.
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
      return Task.FromResult(0);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      if (CoreWebView2 != null)
        TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font, ClientRectangle, Color.White, TextFormatFlags.WordBreak);
    }
  }
}
