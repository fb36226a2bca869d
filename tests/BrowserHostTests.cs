// Drives the built browser-host.exe as its manager does, on the Xvfb display that xvfb-run gives the test run.
// A local HttpListener serves the pages, and through the WebView2 stand-in's host mapping also https://my.te.eg.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Most tests start browser-host.exe under mono with their own temporary profile and downloads
/// folders, write one JSON command per line to its standard input, and read one JSON event per
/// output line. A background thread parses those lines into a blocking queue, and Next takes events
/// from it in order, so the assertions depend on the order in which the host emits events. A single
/// static HttpListener, started when the class is first used, serves every test, and each host gets
/// a MAP rule that sends my.te.eg to it. Dispose kills a host that is still running and deletes the
/// folder.
/// </summary>
public sealed class BrowserHostTests : IDisposable {
  /// <summary>
  /// Maps the test output folder onto the host's build folder: a base directory ending
  /// tests/bin/X/net10.0/ becomes bin/X/net48/. Each Replace acts on every match.
  /// </summary>
  static readonly string Exe = AppContext.BaseDirectory.Replace("tests/bin", "bin").Replace("net10.0", "net48") + "browser-host.exe";
  /// <summary>
  /// The byte cast wraps, so index 256 gives 0 and the content repeats every 256 bytes, which lets
  /// a saved download be compared byte for byte.
  /// </summary>
  static readonly byte[] Payload = Enumerable.Range(0, 100000).Select(index => (byte)index).ToArray();
  static readonly string Site = StartServer();
  readonly string folder = Directory.CreateTempSubdirectory().FullName;
  readonly BlockingCollection<JsonNode> events = new BlockingCollection<JsonNode>();
  Process host;

  static string StartServer() {
    // Binding port 0 lets the system pick a free port, and the probe is stopped so that
    // HttpListener can claim the same port.
    var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
    string site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
    var listener = new HttpListener(); listener.Prefixes.Add(site); listener.Start();
    // The accept loop lives as long as the test process. Each request runs on its own task, so the
    // five-second sleep for /slow holds up no other request.
    Task.Run(async () => { while (true) { HttpListenerContext context = await listener.GetContextAsync(); _ = Task.Run(() => Serve(context)); } });
    return site;
  }

  static void Serve(HttpListenerContext context) {
    HttpListenerRequest request = context.Request; HttpListenerResponse response = context.Response;
    string path = request.Url.AbsolutePath;
    byte[] body = Encoding.UTF8.GetBytes("<html><title>" + path + " " + request.Headers["Cookie"] + "</title></html>");
    // A to parameter answers 302 to that address, which is how the tests reach the magnet and file
    // schemes through a redirect.
    if (request.QueryString["to"] != null) { response.StatusCode = 302; response.RedirectLocation = request.QueryString["to"]; }
    if (request.QueryString["cookie"] != null) response.AppendHeader("Set-Cookie", "session=" + request.QueryString["cookie"]);
    if (path == "/slow") Thread.Sleep(5000);
    if (path.EndsWith(".bin")) { response.AddHeader("Content-Disposition", "attachment; filename=\"data.bin\""); body = Payload; }
    // The extra secret field lets the WE test check that the host passes on only the listed
    // fields.
    if (path.EndsWith("/queryFreeUnit"))
      body = Encoding.UTF8.GetBytes("{\"body\":[{\"freeUnitType\":\"Data\",\"measureUnit\":\"GB\",\"total\":140,\"used\":20.5,\"remain\":\"119.5\",\"secret\":\"x\"}]}");
    response.ContentLength64 = body.Length; response.OutputStream.Write(body); response.Close();
  }

  static Process Start(params string[] arguments) {
    var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
    start.ArgumentList.Add(Exe);
    foreach (string argument in arguments) start.ArgumentList.Add(argument);
    start.Environment["WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"] = "--host-resolver-rules=\"MAP my.te.eg " + new Uri(Site).Authority + "\"";
    return Process.Start(start);
  }

  JsonNode Open(params string[] options) {
    host = Start(new[] { "--profile", folder + "/profile", "--downloads", folder + "/downloads" }.Concat(options).ToArray());
    // The reader thread is a background thread so that it cannot keep the test run alive, and
    // every output line must be one complete JSON document.
    new Thread(() => { for (string line; (line = host.StandardOutput.ReadLine()) != null;) events.Add(JsonNode.Parse(line)); }) { IsBackground = true }.Start();
    // The first event tells whether the host came up, for example ready or an error carrying a
    // reason.
    return Next();
  }

  void Send(string command) { host.StandardInput.WriteLine(command); }

  // The next event of the type given, skipping others; with no type, the next event.
  JsonNode Next(string type = null) {
    while (events.TryTake(out JsonNode item, 20000)) if (type == null || (string)item["type"] == type) return item;
    // Reached after 20 seconds with no event at all, because each skipped event starts a new
    // 20-second wait.
    throw new TimeoutException("no " + type + " event");
  }

  /// <summary>
  /// The URL goes into the JSON unescaped, so test URLs must hold no quotes or backslashes.
  /// </summary>
  void Go(string url) { Send("{\"action\":\"navigate\",\"url\":\"" + url + "\"}"); }

  JsonNode Navigate(string url) {
    Go(url);
    return Next("navigation");
  }

  JsonNode Transferred() {
    JsonNode transfer;
    // Skips the progress events until the transfer reports another state.
    while ((string)(transfer = Next("browser_transfer"))["state"] == "downloading") { }
    return transfer;
  }

  public void Dispose() {
    if (host != null && !host.HasExited) host.Kill();
    Directory.Delete(folder, true);
  }

  [Fact]
  public void ChecksRuntimeAndNeedsBothFolders() {
    Process check = Start("--check-runtime");
    Assert.Equal("runtime", (string)JsonNode.Parse(check.StandardOutput.ReadLine())["type"]);
    check.WaitForExit();
    Assert.Equal(0, check.ExitCode);
    Process missing = Start("--profile", folder);
    missing.WaitForExit();
    // The host needs both --profile and --downloads, and without --downloads it exits with code 3.
    Assert.Equal(3, missing.ExitCode);
  }

  [Theory, InlineData(true), InlineData(false)]
  public void StartsEmbeddedAndEndsOnCloseOrEndOfInput(bool closeCommand) {
    JsonNode ready = Open("--parent", "77", "--offscreen", "1");
    Assert.Equal("ready", (string)ready["type"]);
    Assert.Equal(77, (long)ready["parentHandle"]);
    Assert.True(Directory.Exists(folder + "/profile") && Directory.Exists(folder + "/downloads"));
    if (closeCommand) Send("{\"action\":\"close\"}"); else host.StandardInput.Close();
    Assert.True(host.WaitForExit(20000));
    Assert.Equal(0, host.ExitCode);
  }

  [Fact]
  public void ReportsARuntimeThatCannotStart() {
    // The folder under /proc cannot be created, so creating the environment throws and the host
    // reports that the runtime failed to start.
    Assert.Equal("runtime_initialization_failed", (string)Open("--profile", "/proc/no-profile")["reason"]);
  }

  [Fact]
  public void NavigatesWebPagesOnly() {
    Open();
    Go("file:///etc/passwd");
    Go(Site + "a");
    // Taking the very next event shows that the file URL raised no loading event.
    JsonNode loading = Next();
    Assert.Equal(new[] { "loading", Site + "a" }, new[] { (string)loading["type"], (string)loading["url"] });
    Assert.False((bool)Next("history")["canBack"]);
    Assert.Equal("/a", (string)Next("title")["title"]);
    JsonNode loaded = Next("navigation");
    Assert.True((bool)loaded["success"]);
    Assert.Equal("/a", (string)loaded["title"]);
    // Nothing listens on port 1, so the connection fails and the host reports CannotConnect.
    JsonNode refused = Navigate("http://127.0.0.1:1/");
    Assert.False((bool)refused["success"]);
    Assert.Equal("CannotConnect", (string)refused["error"]);
  }

  [Fact]
  public void MovesThroughHistoryReloadsAndStops() {
    Open();
    Navigate(Site + "a");
    Navigate(Site + "b");
    Send("{\"action\":\"back\"}");
    JsonNode back = Next("navigation");
    Assert.Equal(Site + "a", (string)back["url"]);
    Assert.True((bool)back["canForward"]);
    Send("{\"action\":\"forward\"}");
    Assert.Equal(Site + "b", (string)Next("navigation")["url"]);
    Send("{\"action\":\"reload\"}");
    Assert.Equal(Site + "b", (string)Next("loading")["url"]);
    Assert.True((bool)Next("navigation")["success"]);
    Go(Site + "slow");
    Next("loading");
    // /slow sleeps five seconds, so stop aborts the request and the failure maps to
    // OperationCanceled, while the URL stays at /b because nothing was committed.
    Send("{\"action\":\"stop\"}");
    JsonNode stopped = Next("navigation");
    Assert.False((bool)stopped["success"]);
    Assert.Equal(new[] { "OperationCanceled", Site + "b" }, new[] { (string)stopped["error"], (string)stopped["url"] });
  }

  [Fact]
  public void GuardsSchemesAndSafetyFilter() {
    Open();
    // The domain is given in mixed case while the navigation uses a lowercase subdomain of it.
    Send("{\"action\":\"safety_filter\",\"enabled\":true,\"domains\":[\"Blocked.test\"]}");
    Go("http://www.blocked.test/");
    Next("safety_blocked");
    Go(Site + "go?to=" + Uri.EscapeDataString("magnet:?xt=urn:btih:1"));
    Assert.Equal("magnet:?xt=urn:btih:1", (string)Next("torrent")["url"]);
    Go(Site + "go?to=" + Uri.EscapeDataString("file:///etc/passwd"));
    Next("blocked_scheme");
  }

  [Fact]
  public void ClearDataForgetsCookies() {
    Open();
    Navigate(Site + "a?cookie=1");
    // The Set-Cookie header from the first load is sent back on the second load through the
    // profile's cookie jar.
    Assert.Equal("/a session=1", (string)Navigate(Site + "a")["title"]);
    Send("{\"action\":\"clear_data\"}");
    Assert.True((bool)Next("data_cleared")["ok"]);
    // Clearing data replaces the cookie jar, so the Cookie header is gone.
    Assert.Equal("/a", (string)Navigate(Site + "a")["title"]);
  }

  [Fact]
  public void CapturesThePageAtTheSizeGivenOrFails() {
    Open();
    Send("{\"action\":\"resize\",\"width\":300,\"height\":120}");
    Send("{\"action\":\"capture\",\"path\":\"" + folder + "/page.png\"}");
    Next("captured");
    byte[] png = File.ReadAllBytes(folder + "/page.png");
    // A PNG file starts with one byte followed by the letters PNG, and the width and height are
    // stored big-endian at bytes 16 and 20. Only the low two bytes are read, so 300 = 0x012C comes
    // from bytes 0x01 and 0x2C.
    Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
    Assert.Equal(new[] { 300, 120 }, new[] { png[19] + (png[18] << 8), png[23] + (png[22] << 8) });
    // The folder does not exist, so saving fails and the host reports a failed command.
    Send("{\"action\":\"capture\",\"path\":\"" + folder + "/missing/page.png\"}");
    Assert.Equal("browser_command_failed", (string)Next("browser_error")["reason"]);
  }

  [Fact]
  public void WeAccountModeKeepsToEchannelAndPassesQuota() {
    Open("--service", "we");
    Send("{\"action\":\"we_quota\"}");
    // Before any echannel page has loaded, the quota request is refused as coming from the wrong
    // origin.
    Assert.Equal("wrong_origin", (string)Next("we_quota")["quota"]["status"]);
    Go(Site + "a");
    Go("https://my.te.eg/echannel/home");
    Assert.Equal("https://my.te.eg/echannel/home", (string)Next("loading")["url"]);
    Assert.True((bool)Next("navigation")["success"]);
    Send("{\"action\":\"we_quota\"}");
    // Loading the queryFreeUnit API after asking for the quota makes the host pass that response
    // on as we_quota_response.
    Go("https://my.te.eg/echannel/api/queryFreeUnit");
    JsonNode unit = Next("we_quota_response")["quota"]["body"][0];
    Assert.Equal("freeUnitType measureUnit total used remain", string.Join(" ", unit.AsObject().Select(field => field.Key)));
    Assert.Equal("140", (string)unit["total"]);
  }

  [Fact]
  public void DownloadsGoToTheManagerOrTheDownloadsFolder() {
    Open();
    // true hands the download to the manager, so no file is written. false and no reply both save
    // to the downloads folder, and the test expects the second saved file to be named data
    // (1).bin.
    foreach (string reply in new[] { "true", "false", null }) {
      Go(Site + "file.bin");
      JsonNode offer = Next("download");
      Assert.Equal("data.bin", (string)offer["filename"]);
      if (reply != null) Send("{\"action\":\"download_reply\",\"id\":\"" + offer["id"] + "\",\"accepted\":" + reply + "}");
      // Even with no reply sent, the test still expects a handoff event with accepted set to
      // false.
      Assert.Equal(reply == "true", (bool)Next("handoff")["accepted"]);
      if (reply == "true") continue;
      JsonNode transfer = Transferred();
      Assert.Equal("complete", (string)transfer["state"]);
      Assert.Equal(Payload.Length, (long)transfer["bytesReceived"]);
      Assert.Equal(Payload.Length, (long)transfer["totalBytes"]);
    }
    Assert.Equal(new[] { "data (1).bin", "data.bin" }, Directory.GetFiles(folder + "/downloads").Select(Path.GetFileName).Order());
    Assert.Equal(Payload, File.ReadAllBytes(folder + "/downloads/data (1).bin"));
  }
}
