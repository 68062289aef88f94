/*
 * Sends HTTP requests with a common timeout, user agent and TLS setting and returns response
 * bodies as UTF-8 text. Get and Post go through Answer, so an HTTP error status reaches callers as
 * a WebException. Reachable also goes through Answer but treats any HTTP response as success.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

internal static class Net
{
    public static HttpWebRequest Open(string url, string method, int timeoutMs)
    {
        // This is a process-wide setting, reassigned on every call, and it applies to all later
        // requests in the process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = method;
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "EvleLia/1.0";
        return req;
    }

    public static bool Reachable(string url)
    {
        try
        {
            Uri u = new Uri(url);
            // Only the scheme, host and port are kept, with the path replaced by a single slash.
            HttpWebRequest r = Open(u.GetLeftPart(UriPartial.Authority) + "/", "GET", 6000);
            using (Answer(r)) { }
            return true;
        }
        catch (WebException ex) { return ex.Response != null; }   // an HTTP answer still proves reachability
        catch { return false; }
    }

    // The error response a failed request carries is closed, so it does not hold its pooled
    // connection; the exception still carries it.
    static HttpWebResponse Answer(HttpWebRequest req)
    {
        try { return (HttpWebResponse)req.GetResponse(); }
        catch (WebException ex) { if (ex.Response != null) ex.Response.Close(); throw; }
    }

    public static string ReadAll(HttpWebResponse r)
    {
        using (Stream s = r.GetResponseStream())
        using (StreamReader reader = new StreamReader(s, Encoding.UTF8)) return reader.ReadToEnd();
    }

    public static string Post(string url, string json)
    {
        HttpWebRequest req = Open(url, "POST", 30000);
        req.ContentType = "application/json";
        byte[] body = Encoding.UTF8.GetBytes(json);
        // ContentLength must be the UTF-8 byte count, not the string length, since the two differ
        // for non-ASCII text.
        req.ContentLength = body.Length;
        using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        using (HttpWebResponse resp = Answer(req)) return ReadAll(resp);
    }

    public static string Get(string url)
    {
        using (HttpWebResponse r = Answer(Open(url, "GET", 30000))) return ReadAll(r);
    }
}
