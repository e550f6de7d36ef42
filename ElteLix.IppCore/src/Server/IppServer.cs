/*
 * Hosts an IPP printer over HTTP and HTTPS. Start builds an HttpListener on the configured
 * prefixes and runs a thread-pool loop that queues HandlerThread for each request. HandlerThread
 * sends POSTs aimed at the root or the printer URI to HandlerIppRequest and everything else to
 * HandleWebRequest. An IPP request is parsed into an IppMessage and routed by its path below the
 * base URI to the main printer, a cached additional printer, or one made by the printer factory;
 * the reply is written in a finally block. A 30-second timer calls Update on every printer, and
 * _lockObj serializes Start, Stop and cache trimming.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ElteLix.IppCore.Net;
using HttpListener = ElteLix.IppCore.Net.HttpListener;
using HttpListenerContext = ElteLix.IppCore.Net.HttpListenerContext;

namespace ElteLix.IppCore.Server
{
    public class IppServer : IDisposable
    {
        private HttpListener _httpListener;
        private Timer _purgerTimer;
        private Func<string, IppPrinterObject> _printerFactory;
        /// <summary>
        /// The path part of UriPrefix; it is stripped from request paths before the printer lookup.
        /// </summary>
        private readonly string _baseUriPath;
        private ILogger _logger = new TraceLogger();
        private readonly object _lockObj = new object();
        /// <summary>
        /// Additional printers keyed case-insensitively by relative request path. PreparePrinter
        /// fills it on demand, and it is trimmed once it holds 100 entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, IppPrinterObject> _additionalPrinters = new ConcurrentDictionary<string, IppPrinterObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shared by the public constructors: it rejects a null or empty prefix and derives
        /// _baseUriPath from it.
        /// </summary>
        protected IppServer(string uriPrefix)
        {
            if (string.IsNullOrEmpty(uriPrefix)) throw new ArgumentException("uriPrefix");
            this.UriPrefix = uriPrefix;
            _baseUriPath = GetBaseUriPath(uriPrefix);
        }

        public IppServer(string printerName, string uriPrefix, X509Certificate2 serverCertificate)
            : this(uriPrefix)
        {
            if ((serverCertificate != null) && (!serverCertificate.HasPrivateKey))
            {
                throw new ArgumentException("certificate must have private key");
            }
            // A certificate that is passed in must carry a private key. When none is passed, one
            // is looked up in the machine store, and the result may still be null.
            ServerCertificate = serverCertificate ?? FindCertificate(uriPrefix);
            Printer = new IppPrinterObject(printerName, uriPrefix);
        }

        public IppServer(string printerName, string uriPrefix, string secureUriPrefix, X509Certificate2 serverCertificate)
            : this(uriPrefix)
        {
            if (string.IsNullOrEmpty(secureUriPrefix)) throw new ArgumentException("secureUriPrefix");
            // This constructor requires both the secure prefix and a certificate with a private
            // key.
            if ((serverCertificate == null) || (!serverCertificate.HasPrivateKey)) throw new ArgumentException("must have certificate with private key");
            this.SecureUriPrefix = secureUriPrefix;
            this.ServerCertificate = serverCertificate;
            Printer = new IppPrinterObject(printerName, uriPrefix, secureUriPrefix);
        }

        public void LogCertificate()
        {
            var msg = (ServerCertificate == null) ? "IppServer has no certificate" : $"IppServer is using certificate '{ServerCertificate.Subject}'";
            Logger.LogInfo(msg, null);
        }
        public string UriPrefix { get; }
        /// <summary>
        /// Null unless the constructor taking a secure prefix was used.
        /// </summary>
        public string SecureUriPrefix { get; }
        public X509Certificate2 ServerCertificate { get; set; }
        public IppPrinterObject Printer { get; }
        public IDictionary<string, IppPrinterObject> AdditionalPrinters => _additionalPrinters;
        /// <summary>
        /// False before Start and after Stop, because Stop sets the listener to null.
        /// </summary>
        public bool Started => _httpListener != null && _httpListener.IsListening;
        public ILogger Logger
        {
            internal get => _logger;
            // Assigning null restores the default TraceLogger, so Logger is never null.
            set => _logger = value ?? new TraceLogger();
        }

        public void Start()
        {
            lock (_lockObj)
            {
                // Start does nothing while a listener exists; call Stop before starting again.
                if (_httpListener != null) return;

                _httpListener = new HttpListener();
                _httpListener.ServerCertificate = ServerCertificate;

                // SecureUriPrefix is null when the plain-prefix constructor was used, so only the
                // non-null prefixes are registered.
                var uriPrefixes = new[] { this.UriPrefix, this.SecureUriPrefix }.Where(x => x != null);
                foreach (var prefix in uriPrefixes)
                {
                    // restore original prefix if * or + were used
                    var realPrefix = NormalizePrefix(prefix, true);
                    _httpListener.Prefixes.Add(realPrefix);
                }

                try
                {
                    _httpListener.Start();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"{ex.GetType()}: {ex.Message}");
                    Logger.LogError("Stack trace:");
                    foreach (var line in ex.StackTrace.Split('\n'))
                    {
                        Logger.LogError(line);
                    }
                    // Clearing the field lets a later call to Start try again after a failed
                    // start.
                    _httpListener = null;
                    throw;
                }

                Logger.LogInfo("Server Started.", null);
                Logger.LogInfo("  listening on " + UriPrefix + (string.IsNullOrEmpty(SecureUriPrefix) ? string.Empty : " and " + SecureUriPrefix), null);

                ThreadPool.QueueUserWorkItem((_) =>
                {
                    try
                    {
                        while (true)
                        {
                            // Blocks until a request arrives. Each context is handled on its own
                            // work item, so a slow request does not stall the loop.
                            HttpListenerContext context = _httpListener.GetContext();
                            ThreadPool.QueueUserWorkItem(HandlerThread, context);
                        }
                    }
                    catch (HttpListenerException ex) when (ex.ErrorCode == HttpListener.ERROR_OPERATION_ABORTED)
                    {
                        Logger.LogInfo("HttpListener stopped.", null);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Unexpected httpListener error: " + ex.Message);
                    }
                });

                // The first purge runs after 30 seconds, then every 30 seconds after that.
                _purgerTimer = new Timer(PurgerThread, null, 30000, 30000);
            }
        }

        public void Stop()
        {
            lock (_lockObj)
            {
                if (_httpListener == null) return;
                // Closing the listener ends the accept loop through its exception handlers.
                _httpListener.Close();
                _httpListener = null;
                _purgerTimer?.Dispose();
                _purgerTimer = null;
            }
        }

        public void SetPrinterIcons(byte[] iconStandard, byte[] iconSmall, byte[] iconLarge)
        {
            if (iconStandard == null) throw new ArgumentNullException(nameof(iconStandard));
            if (iconSmall == null) throw new ArgumentNullException(nameof(iconSmall));
            if (iconLarge == null) throw new ArgumentNullException(nameof(iconLarge));
            // Overwrites the static resource entries, so the icons apply to every IppServer in the
            // process.
            Resources.Web["printer.png"] = iconStandard;
            Resources.Web["printersmall.png"] = iconSmall;
            Resources.Web["printerlarge.png"] = iconLarge;
        }

        /// <summary>
        /// Factory-made printers are cached per relative path, so the factory runs once for each
        /// new path until that entry is trimmed.
        /// </summary>
        public void SetPrinterFactory(Func<string, IppPrinterObject> printerFactory)
        {
            _printerFactory = printerFactory;
        }

        private void HandlerThread(object state)
        {
            var context = (HttpListenerContext)state;
            var uri = context.Request.Url;
            if (context.Request.HttpMethod == "POST")
            {
                // Only these POSTs are treated as IPP. Any other POST goes to HandleWebRequest,
                // which answers 400 unless the path ends in an icon name.
                if ((uri.AbsolutePath == "/") || this.Printer.MatchPrinterUri(uri))
                {
                    HandlerIppRequest(context);
                    return;
                }
            }
            HandleWebRequest(context);
        }

        private void HandleWebRequest(HttpListenerContext context)
        {
            try
            {
                var uri = context.Request.Url.AbsolutePath;
                foreach (var page in Resources.Web.Keys)
                {
                    // Any path ending in a .png resource key serves that image; for example,
                    // /ipp/print/printersmall.png returns the small icon.
                    if (uri.EndsWith(page, StringComparison.OrdinalIgnoreCase) && page.EndsWith(".png"))
                    {
                        var bytes = (byte[])Resources.Web[page];
                        context.Response.ContentType = "image/png";
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.Close(bytes, true);
                        return;
                    }
                }
                if (uri.StartsWith("/ipp/") && context.Request.HttpMethod == "GET")
                {
                    // Lists the printer's supported URIs, one per line, with the host replaced by
                    // the one the client used.
                    var uris = Printer.PrinterUriSupported.Select(supportedUri => new UriBuilder(supportedUri) { Host = context.Request.Url.Host }.ToString());
                    var uriList = string.Join("\r\n", uris);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(uriList);
                    context.Response.ContentType = "text/plain";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.Close(bytes, true);
                    return;
                }
                context.Response.ContentLength64 = 0L;
                // An unmatched GET gets 404 and any other method gets 400, both with an empty
                // body.
                context.Response.StatusCode = (context.Request.HttpMethod == "GET") ? (int)HttpStatusCode.NotFound : (int)HttpStatusCode.BadRequest;
                context.Response.Close();
            }
            catch (Exception e)
            {
                Logger.LogError("Exception: unable to send message to client - " + e.Message);
            }
        }

        private void HandlerIppRequest(HttpListenerContext context)
        {
            // Stays null until the request header has been parsed. The finally block uses it to
            // choose between HTTP 200 and 400.
            int? requestId = null;
            IppMessage replyMessage = null;
            try
            {
                var authorization = context.Request.Headers["Authorization"];
                var callContext = new CallContext
                {
                    Host = context.Request.Headers["Host"],
                    RemoteEndpoint = context.Request.RemoteEndPoint,
                    RequestUri = context.Request.Url,
                    BasicCredential = GetBasicAuthCredential(authorization),
                };
                // For example, a base of /ipp/print and a request for /ipp/print/office give
                // /office.
                var relativePath = GetRelativePath(callContext.RequestUri, _baseUriPath);
                // Parses the IPP request from the body. Job data goes to storage from the
                // printer's factory when one is set.
                var requestMessage = new IppMessage(context.Request.InputStream, Printer.JobDataStorageFactory?.Create());
                requestId = requestMessage.RequestId;

                Logger.LogInfo($"Request: {requestMessage.OperationId}, path: {relativePath}, from: {context.Request.RemoteEndPoint.Address}", requestMessage);

                try
                {
                    // Falls back to the main printer when no printer is found or created for the
                    // path.
                    var printer = PreparePrinter(relativePath) ?? Printer;
                    replyMessage = printer.ReplyTo(requestMessage, callContext);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.LogInfo($"Request unauthorized: {ex.Message}", null);
                    // The message text chooses the status. Exactly "Unauthorized" gets 401 with a
                    // Basic challenge naming the printer; anything else gets 403. replyMessage
                    // stays null, so no IPP body is sent.
                    if (ex.Message == "Unauthorized")
                    {
                        var value = $@"Basic realm=""{Printer.CompactName}""";
                        // Goes through the non-public add method instead of the validating public
                        // one.
                        AddHeaderWithoutValidate(context.Response.Headers, "WWW-Authenticate", value);
                        context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    }
                    else
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    }
                }
                // Returning still runs the finally block, which writes the response.
                return;
            }
            catch (Exception e)
            {
                // Any failure, including a body that cannot be parsed, becomes an IPP bad-request
                // reply. It uses request id 0 when the id was never read, and version 2.0 unless a
                // reply had already been built.
                replyMessage = new IppMessage(IppStatusCode.ClientErrorBadRequest, requestId.GetValueOrDefault(), replyMessage?.Version ?? new Version(2, 0));
                Logger.LogError("Exception: " + e);
                Logger.LogInfo("  Return client status code: ClientErrorBadRequest", null);
                }
            finally
            {
                try
                {
                    if (replyMessage == null)
                    {
                        Logger.LogInfo("Response: reply without body, status: " + context.Response.StatusCode, null);
                        context.Response.Close();
                    }
                    else
                    {
                        Logger.LogInfo("Response: " + replyMessage.StatusCode, replyMessage);
                        var replyBytes = replyMessage.GetBytes(withData: true);
                        context.Response.ContentType = "application/ipp";
                        context.Response.ContentLength64 = replyBytes.Length;
                        // HTTP 200 whenever the request id was read, even for IPP error statuses.
                        // HTTP 400 only when parsing failed before that point.
                        context.Response.StatusCode = requestId.HasValue ? (int)HttpStatusCode.OK : (int)HttpStatusCode.BadRequest;
                        context.Response.Close(replyBytes, true);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception: unable to send message to client - " + e.Message);
                }
            }
        }

        public static string GetBaseUriPath(string uriPrefix)
        {
            if (!Uri.TryCreate(uriPrefix.Replace("//+", "//x").Replace("//*", "//x"), UriKind.Absolute, out var result))
            {
                return "/";
            }
            return result.AbsolutePath;
        }

        public static string GetRelativePath(Uri requestUri, string baseUriPath)
        {
            if (requestUri == null) throw new ArgumentNullException("requestUri");
            if (baseUriPath == null) throw new ArgumentNullException("baseUriPath");
            var s = requestUri.AbsolutePath;
            // A case-insensitive prefix strip; a path outside the base is returned whole.
            if (s.StartsWith(baseUriPath, StringComparison.OrdinalIgnoreCase))
            {
                return s.Substring(baseUriPath.Length);
            }
            return s;
        }

        private IppPrinterObject PreparePrinter(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                return this.Printer;
            }
            if (string.Equals(relativePath, this.Printer.CompactName, StringComparison.OrdinalIgnoreCase))
            {
                return this.Printer;
            }
            // Catches ancestors of the base path so they map to the main printer. For example, a
            // request for "/" with base /ipp/print gives relative path "/", which the base starts
            // with.
            if (this._baseUriPath.StartsWith(relativePath, StringComparison.OrdinalIgnoreCase))
            {
                return this.Printer;
            }
            IppPrinterObject printer;
            if (this.AdditionalPrinters.TryGetValue(relativePath, out printer))
            {
                return printer;
            }
            // Without a factory, or when it returns null, this returns null and the caller falls
            // back to the main printer.
            printer = this._printerFactory?.Invoke(relativePath);
            if (printer != null)
            {
                // Trimming runs before each insertion.
                this.TrimAdditionalPrinters();
                this.AdditionalPrinters[relativePath] = printer;
                this.Logger.LogInfo("Printer added on demand: " + printer.PrinterName, null);
            }
            return printer;
        }

        private void TrimAdditionalPrinters()
        {
            // Printers that still hold jobs are never removed, however old they are.
            if (this._additionalPrinters.Count < 100)
            {
                return;
            }
            Logger.LogInfo("Trimming AdditionalPrinters ...", null);
            lock (this._lockObj)
            {
                // 超過100個附屬列表機？開始移除未使用的，最先建立的
                foreach (var item in this._additionalPrinters.Where(x => x.Value.Jobs.Count == 0).OrderBy(x => x.Value.CreatedTimeUtc).Take(50).ToList())
                {
                    IppPrinterObject value;
                    this._additionalPrinters.TryRemove(item.Key, out value);
                }
            }
        }

        private static NetworkCredential GetBasicAuthCredential(string basicAuth)
        {
            // Takes the last space-separated token, so both "Basic <token>" and a bare token work.
            // A null or empty header gives null.
            var authToken = (basicAuth ?? "").Split(' ').Last();
            if (string.IsNullOrEmpty(authToken))
            {
                return null;
            }

            try
            {
                var userNamePasswordPair = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(authToken));
                var separatorIndex = userNamePasswordPair.IndexOf(':');
                // Splits at the first colon, so "user:pa:ss" gives user and pa:ss. With no colon,
                // Substring throws and the catch returns null, as it also does for invalid Base64.
                return new NetworkCredential
                {
                    UserName = userNamePasswordPair.Substring(0, separatorIndex),
                    Password = userNamePasswordPair.Substring(separatorIndex + 1)
                };
            }
            catch
            {
                return null;
            }
        }

        static void AddHeaderWithoutValidate(WebHeaderCollection headers, string name, string value)
        {
            var mi = typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.NonPublic | BindingFlags.Instance);
            // When the non-public method is not found, the header is not added and no error is
            // raised.
            mi?.Invoke(headers, new object[] { name, value });
        }

        public static X509Certificate2 FindCertificate(string uriPrefix)
        {
            try
            {
                var hostname = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                // Wildcard hosts are replaced with this machine's DNS name before the host is read
                // from the URI.
                uriPrefix = uriPrefix.Replace("*", hostname).Replace("+", hostname);
                hostname = new Uri(uriPrefix).Host;
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Returns the first certificate in LocalMachine\My that has a private key and
                    // a Subject ending with the host name. Returns null if none matches or if
                    // anything fails.
                    return store.Certificates.OfType<X509Certificate2>().Where(x => x.HasPrivateKey)
                                             .FirstOrDefault(x => x.Subject.EndsWith(hostname, StringComparison.OrdinalIgnoreCase));
                }
                finally
                {
                    store.Close();
                }
            }
            catch
            {
                return null;
            }
        }

        private string NormalizePrefix(string prefix, bool getRoot)
        {
            // HttpHandler only supports * __or__ +, this hack enables support for *and+
            var replaceStar = prefix.IndexOf("//*", StringComparison.Ordinal) > 0;
            var replacePlus = prefix.IndexOf("//+", StringComparison.Ordinal) > 0;
            if (replaceStar || replacePlus)
            {
                prefix = prefix.Replace("//*", "//x").Replace("//+", "//x");
            }

            var builder = new UriBuilder(prefix);
            if (builder.Port < 0)
            {
                builder.Port = 631;
            }
            if (builder.Scheme.ToLower() == "ipp")
            {
                builder.Scheme = "http";
            }
            if (builder.Scheme.ToLower() == "ipps")
            {
                builder.Scheme = "https";
            }

            if (getRoot)
            {
                // Setting the path to "/" makes the registered prefix cover every path on that
                // host and port.
                builder.Path = "/";
            }
            prefix = builder.ToString();

            if (replacePlus)
            {
                prefix = prefix.Replace("//x", "//+");
            }
            if (replaceStar)
            {
                prefix = prefix.Replace("//x", "//*");
            }
            return prefix;
        }

        private void PurgerThread(object state)
        {
            // Runs on timer threads. Enumerating the concurrent dictionary does not fail when
            // printers are added or trimmed at the same time.
            Printer.Update();
            foreach (var pair in AdditionalPrinters)
            {
                pair.Value.Update();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposes whatever listener and timer exist, whether or not disposing is true; the
            // fields are left set.
            if (this._httpListener != null)
            {
                this._httpListener.Dispose();
            }
            if (this._purgerTimer != null)
            {
                this._purgerTimer.Dispose();
            }
        }
    }
}
