/*
 * Checks whether URLs belong to the HTTPS portal and its free-unit query endpoints, and reduces a
 * captured WebView2 response to a small, bounded summary of usage units. QuotaResponse picks the
 * responses to read, and ReadResponse buffers a chosen response body up to 1 MiB, parses it as
 * JSON and passes it to Sanitize. Script is page-side JavaScript that only reports whether the
 * page is on the expected origin and whether it shows a login form. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;

internal static class WeQuotaReader {
    /// <summary>
    /// The script never returns quota data itself: it yields wrong_origin, login_required when any
    /// password input has layout boxes and is not hidden, or not_ready otherwise.
    /// </summary>
    public const string Script =
    "(() => {\n" +
    "      if (location.origin !== 'https://my.te.eg' || !location.pathname.startsWith('/echannel/'))\n" +
    "        return {status:'wrong_origin'};\n" +
    "      const visible = e => !!(e && e.getClientRects().length && getComputedStyle(e).visibility !== 'hidden');\n" +
    "      if ([...document.querySelectorAll('input[type=password]')].some(visible)) return {status:'login_required'};\n" +
    "      return {status:'not_ready'};\n" +
    "    })()";

    public static bool QuotaResponse(string address) {
        Uri uri;
        // Requires https, the default port and no user info, so a URL with port 8443 ending in
        // /qryFreeUnit is rejected; the path suffix match ignores case.
        return Uri.TryCreate(address, UriKind.Absolute, out uri) &&
               uri.Scheme == "https" && uri.IdnHost.Equals("my.te.eg", StringComparison.OrdinalIgnoreCase) &&
               uri.IsDefaultPort && String.IsNullOrEmpty(uri.UserInfo) &&
               (uri.AbsolutePath.EndsWith("/queryFreeUnit", StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.EndsWith("/qryFreeUnit", StringComparison.OrdinalIgnoreCase));
    }

    public static async Task<object> ReadResponse(CoreWebView2WebResourceResponseView response) {
        if (response.StatusCode != 200) return null;
        using (Stream raw = await response.GetContentAsync())
        using (MemoryStream buf = new MemoryStream()) {
            byte[] chunk = new byte[8192]; int n;
            while ((n = await raw.ReadAsync(chunk, 0, chunk.Length)) > 0) {
                // The size is checked before writing, so a body of exactly 1048576 bytes passes
                // but one more byte returns null.
                if (buf.Length + n > 1048576) return null;
                buf.Write(chunk, 0, n);
            }
            object data = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(buf.ToArray()));
            return Sanitize(data);
        }
    }

    private static object Sanitize(object data) {
        Dictionary<string, object> map = data as Dictionary<string, object>;
        object bodyValue;
        if (map == null || !map.TryGetValue("body", out bodyValue) || !(bodyValue is object[])) return null;
        List<object> units = new List<object>();
        foreach (object raw in (object[])bodyValue) {
            Dictionary<string, object> u = raw as Dictionary<string, object>;
            // Only the first 32 dictionary entries are kept; entries that are not objects don't
            // count toward that limit.
            if (u == null || units.Count >= 32) continue;
            Dictionary<string, object> clean = new Dictionary<string, object>();
            foreach (string key in new[] { "freeUnitType", "measureUnit", "total", "used", "remain" }) {
                // Only strings and value types are kept, so nested objects and arrays are dropped,
                // and each kept value is cut to 128 characters.
                object v; if (!u.TryGetValue(key, out v) || v == null || !(v is string || v is ValueType)) continue;
                string s = Convert.ToString(v, CultureInfo.InvariantCulture); clean[key] = s.Substring(0, Math.Min(128, s.Length));
            }
            units.Add(clean);
        }
        return new {
            status = "observed",
            body = units
        };
    }

    public static bool OfficialPage(string address) {
        Uri uri;
        return Uri.TryCreate(address, UriKind.Absolute, out uri) &&
               uri.Scheme == "https" && uri.IdnHost.Equals("my.te.eg", StringComparison.OrdinalIgnoreCase) &&
               uri.IsDefaultPort && String.IsNullOrEmpty(uri.UserInfo) && uri.AbsolutePath.StartsWith("/echannel/", StringComparison.Ordinal);
    }
}
