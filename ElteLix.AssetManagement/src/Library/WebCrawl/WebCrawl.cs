/*
 * Crawls a device's HTTP web server breadth-first from "/" and yields each page it fetches,
 * lazily, as a name and a byte array. Crawl keeps a queue of URIs still to fetch and a set of
 * path-and-query strings already queued, so each page is requested at most once. Links in HTML
 * responses are found with LinkPattern and resolved against the page they came from. Only links on
 * the same http host and port are queued. WebCrawlConfig limits the page count and each request's
 * timeout. No request is sent until the caller starts enumerating, because Crawl is an iterator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.WebCrawl
{
    /// <summary>
    /// Settings of a device web crawl.
    /// </summary>
    public class WebCrawlConfig
    {
        /// <summary>
        /// Defaults are 50 pages and 10 seconds per request, and AppDataPath starts as null.
        /// </summary>
        public WebCrawlConfig()
        {
            MaxPages = 50;
            TimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// The application data directory of the program that crawls.
        /// </summary>
        public string AppDataPath { get; set; }

        /// <summary>
        /// The crawl stops after this many pages.
        /// </summary>
        public int MaxPages { get; set; }

        /// <summary>
        /// Set as HttpWebRequest.Timeout on each request, in milliseconds.
        /// </summary>
        public int TimeoutMilliseconds { get; set; }
    }

    /// <summary>
    /// One page fetched by the crawl: a file name made from its path, and its content.
    /// </summary>
    public class ScrapedUrlResponse
    {
        public string Name { get; set; }

        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Crawls a device's embedded web server over HTTP: starts at "/", follows the links (href,
    /// src) that stay on the device, and yields every page fetched.
    /// </summary>
    public static class WebCrawl
    {
        /// <summary>
        /// Captures an href or src value, quoted or not, up to the first quote, whitespace or
        /// '&gt;'. For example, src='/img/a.png?v=2' captures "/img/a.png?v=2".
        /// </summary>
        private static readonly Regex LinkPattern = new Regex("(?:href|src)\\s*=\\s*[\"']?([^\"'\\s>]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The null check on device runs on the first MoveNext, not at the call. A null cts skips
        /// the cancellation checks, and a requested cancellation ends enumeration with
        /// OperationCanceledException.
        /// </summary>
        public static IEnumerable<ScrapedUrlResponse> Crawl(IPEndPoint device, WebCrawlConfig config, CancellationTokenSource cts)
        {
            ArgumentValidator.ValidateArgumentNotNull("device", device);
            config = config ?? new WebCrawlConfig();
            var root = new UriBuilder(Uri.UriSchemeHttp, device.Address.ToString(), device.Port, "/").Uri;
            var pending = new Queue<Uri>(new[] { root });
            // Seeding the set with "/" stops the root from being queued again. Because case is
            // ignored, "/Setup.htm" and "/setup.htm" count as one page.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root.PathAndQuery };
            int fetched = 0;

            // Only successful fetches count toward MaxPages, so failed URLs do not use it up. A
            // MaxPages of 0 yields nothing.
            while (pending.Count > 0 && fetched < config.MaxPages)
            {
                cts?.Token.ThrowIfCancellationRequested();
                var url = pending.Dequeue();
                byte[] data;
                string contentType;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = config.TimeoutMilliseconds;
                    request.AllowAutoRedirect = true;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        data = buffer.ToArray();
                        contentType = response.ContentType ?? string.Empty;
                    }
                }
                catch (WebException e)
                {
                    // A failed URL is logged and skipped but stays in seen, so it is never
                    // retried.
                    Logger.LogVerbose("[WebCrawl] (Crawl) {0}: {1}", url, e.Message);
                    continue;
                }
                fetched++;

                // A response whose content type contains "html" is scanned for links. Any other
                // response is yielded as raw bytes only.
                if (contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    foreach (Match match in LinkPattern.Matches(Encoding.UTF8.GetString(data)))
                    {
                        Uri link;
                        // A relative value resolves against the current page, so "b.htm" found on
                        // /a/x.htm becomes /a/b.htm. Entities such as "&amp;" are decoded first.
                        // seen.Add comes last, so only links that pass the scheme, host and port
                        // tests are marked.
                        if (Uri.TryCreate(url, WebUtility.HtmlDecode(match.Groups[1].Value), out link)
                            && link.Scheme == Uri.UriSchemeHttp && link.Host == root.Host && link.Port == root.Port
                            && seen.Add(link.PathAndQuery))
                        {
                            pending.Enqueue(new UriBuilder(link) { Fragment = string.Empty }.Uri);
                        }
                    }
                }

                // Links are queued before the yield, so the crawl can carry on from the same queue
                // when the caller resumes.
                yield return new ScrapedUrlResponse { Name = FileName(url), Data = data };
            }
        }

        /// <summary>
        /// Example: "/cgi/status.cgi" becomes "cgi_status.cgi", and the bare root "/" becomes
        /// "index.html".
        /// </summary>
        private static string FileName(Uri url)
        {
            var path = url.PathAndQuery.Trim('/');
            if (path.Length == 0)
                return "index.html";
            var invalid = Path.GetInvalidFileNameChars();
            return new string(path.Select(c => c == '/' || invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
