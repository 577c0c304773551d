/*
 * Tests the proxy end to end with a local HttpListener as the upstream, started once by the static
 * constructor, and WebClient requests sent through the site. The listener thread stores the latest
 * request's content type and referer in static fields, which the POST test reads after its call
 * returns. The tests cover the echoed reply, Cache-Control for text and non-text types, the
 * forwarded form body and headers, and the error status codes.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

// Runs against the site that ./start serves; the upstream answers with the method and body it got,
// in the content type that its query names.
public class ProxyTest
{
    const string Site = "http://127.0.0.1:8080/proxy";
    /// <summary>
    /// Tests append a content type such as "text/plain", so the target URL the proxy decodes ends
    /// in "?text/plain", which the upstream uses as its reply type.
    /// </summary>
    static readonly string Relay = Site + "?" + Uri.EscapeDataString("http://127.0.0.1:8091/?");
    /// <summary>
    /// Written by the listener thread and read by the tests, these hold only the values from the
    /// most recent request.
    /// </summary>
    static string seenContentType, seenReferer;

    static ProxyTest()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8091/");
        listener.Prefixes.Add("http://localhost:8091/");
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                seenContentType = context.Request.ContentType;
                seenReferer = context.Request.UrlReferrer?.ToString();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Url.Query includes the leading "?", so "?image/png" becomes "image/png".
                context.Response.ContentType = context.Request.Url.Query.Substring(1);
                // Disposing the writer closes the response stream, which sends the reply to the
                // proxy.
                using (var writer = new StreamWriter(context.Response.OutputStream))
                    writer.Write(context.Request.HttpMethod + " " + body);
            }
        });
    }

    [Fact]
    public void GetBringsBackTheReplyAndMarksNonTextNoCache()
    {
        var client = new WebClient();
        Assert.Equal("GET ", client.DownloadString(Relay + "text/plain"));
        // The header may be absent for text, so null becomes "" before the check.
        Assert.DoesNotContain("no-cache", client.ResponseHeaders["Cache-Control"] ?? "");

        Assert.Equal("GET ", client.DownloadString(Relay + "image/png"));
        Assert.Equal("image/png", client.ResponseHeaders["Content-Type"]);
        Assert.Contains("no-cache", client.ResponseHeaders["Cache-Control"]);
    }

    [Fact]
    public void PostSendsTheFormBody()
    {
        var client = new WebClient();
        client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
        client.Headers["Referer"] = "http://127.0.0.1:8080/form";
        Assert.Equal("POST a=1&b=2", client.UploadString(Relay + "text/plain", "a=1&b=2"));
        Assert.Equal("application/x-www-form-urlencoded", seenContentType);
        Assert.Equal("http://127.0.0.1:8080/form", seenReferer);
    }

    [Fact]
    public void NoUrlAnswers500AndAHostNotListedInWebConfig403()
    {
        // Reads the status code from the WebException that a failed request throws.
        Func<string, HttpStatusCode> status = url =>
            ((HttpWebResponse)Assert.Throws<WebException>(() => new WebClient().DownloadString(url)).Response).StatusCode;
        Assert.Equal(HttpStatusCode.InternalServerError, status(Site));
        // The upstream is the same, and only the host name differs from Relay.
        Assert.Equal(HttpStatusCode.Forbidden, status(Site + "?" + Uri.EscapeDataString("http://localhost:8091/?text/plain")));
    }
}
