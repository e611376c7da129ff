/*
 * Hosts the local HTTP(S) front end with ASP.NET Core: it serves the single-page UI, theme files,
 * plugin static folders and file transfers, and it forwards API calls, websockets, sessions,
 * permissions and broadcasts to the ApiService it wraps. Start calls ConfigureWebserver once,
 * which builds and starts the WebApplication, and then runs a background loop that pushes metrics
 * until StopAsync or host shutdown. Plugin web roots and plugin routes are queued through
 * RequestPluginStore and AddPluginRoute and are mapped only while the server is being configured.
 * The transfer handler that file fetch and post need is supplied later through
 * PushMethodsFeatureRefresh.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModuleShared;
using Org.BouncyCastle.Security.Certificates;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Unity;
using ILogger = ModuleShared.ILogger;

namespace SylaLor.WebServer
{
    /// <summary>
    /// Mostly a thin façade over ApiService: request handlers resolve the session through it, and
    /// the permission, spec and broadcast members delegate to it.
    /// </summary>
    public class LocalWebServer : IPermissionNodesProvider, ISessionInjector
    {
        private IAMPInstanceInfo pu;
        private readonly ApiService APImodule;
        private readonly Config config;
        private readonly ILogger log;
        /// <summary>
        /// Stays null until PushMethodsFeatureRefresh supplies one, and /fetch and /post answer 404
        /// while it is null.
        /// </summary>
        private IWSTransferHandler transferHandler;
        /// <summary>
        /// Root for every file the handlers serve: the shared base path in a shared setup,
        /// otherwise the working directory at construction time.
        /// </summary>
        private readonly string WebRootBase;
        private readonly string PluginsOriginBase;
        /// <summary>
        /// Assigned only in ConfigureWebserver, so members that use app need Start to have run
        /// first.
        /// </summary>
        private WebApplication app;
        /// <summary>
        /// Guards Start and StopAsync against repeat calls, and the metrics loop also polls it to
        /// decide when to exit.
        /// </summary>
        private bool Running;

        /// <summary>
        /// Plugin names queued by RequestPluginStore and drained by RegisterPlugins during
        /// configuration.
        /// </summary>
        private readonly List<string> PluginsToLoad;
        /// <summary>
        /// Keyed by route pattern, so adding the same pattern twice throws from Dictionary.Add.
        /// </summary>
        private readonly Dictionary<string, Delegate> PluginRoutes;

        public LocalWebServer(Config config, ILogger log, IDetection detection, ApiService API, IAMPInstanceInfo instanceInfo)
        {
            pu = instanceInfo;
            APImodule = API;
            this.config = config;
            this.log = log;

            WebRootBase = detection.IsSharedSetup
					  ? Path.Combine(Shared.BasePath, "WebRoot")
					  : Path.Combine(Environment.CurrentDirectory, "WebRoot");

            PluginsOriginBase = detection.IsSharedSetup
					  ? Path.Combine(Shared.BasePath, "Plugins")
					  : Path.Combine(Environment.CurrentDirectory, "Plugins");

            LoadedPluginStores = new List<string>();

            PluginsToLoad = new List<string>();
            PluginRoutes = new Dictionary<string, Delegate>();
        }

        /// <summary>
        /// Becomes true only inside the Kestrel listen callback once a certificate loads; until
        /// then the URLs and ApplySecurity treat the server as plain HTTP.
        /// </summary>
        public bool HttpsEnabled { get; private set; } = false;

        public string BindURL => $"{(HttpsEnabled ? "https" : "http")}://{config.Global.Webserver.IPBinding}:{config.Global.Webserver.Port}";

        /// <summary>
        /// An Any binding cannot be browsed directly, so it is shown as localhost; any other
        /// binding is printed as configured.
        /// </summary>
        public string LocalURL => $"{(HttpsEnabled ? "https" : "http")}://{(config.Global.Webserver.IPBinding == IPAddress.Any ? "localhost" : config.Global.Webserver.IPBinding.ToString())}:{config.Global.Webserver.Port}";

        /// <summary>
        /// Builds the whole pipeline and starts listening; it runs once per Start, and the order of
        /// the Use and Map calls below decides which middleware sees a request first.
        /// </summary>
        private void ConfigureWebserver()
        {
            var WebRoot = new DirectoryInfo(WebRootBase);
            log.Debug($"Using webroot: {WebRoot.FullName}");

            APImodule.AddCoreModule();

            string WebRootDir = WebRoot.FullName;

            // A missing web root is created; if that fails, the working directory becomes the
            // content and web root so the builder still gets a valid path.
            if (!WebRoot.Exists)
            {
                log.Error($"Webroot directory does not exist: {WebRoot.FullName}");
                try
                {
                    WebRoot.Create();
                }
                catch (Exception ex)
                {
                    log.WriteException(ex);
                    WebRootDir = Environment.CurrentDirectory;
                    log.Warning($"Unable to create webroot, falling back to working directory as content root: {WebRootDir}");
                }
            }

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = WebRootDir,
                WebRootPath = WebRootDir,
                ApplicationName = Shared.ApplicationName,
                EnvironmentName = "Preview"
            });

            // Remove reloading JSON configs
            for (int i = builder.Configuration.Sources.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps RemoveAt from shifting entries that have not been
                // checked yet, and it drops every file-based source, including the JSON files the
                // default builder adds.
                if (builder.Configuration.Sources[i] is Microsoft.Extensions.Configuration.FileConfigurationSource)
                {
                    builder.Configuration.Sources.RemoveAt(i);
                }
            }

            builder.WebHost.ConfigureKestrel((context, options) =>
            {
                // Synchronous reads and writes on request and response streams are allowed instead
                // of throwing.
                options.AllowSynchronousIO = true;
                options.Listen(config.Global.Webserver.IPBinding, config.Global.Webserver.Port, (listenOptions) =>
                {
                    // HTTPS is used whenever a certificate is configured and loads.
                    var cert = GetCertificate();
                    // A null certificate leaves this endpoint on plain HTTP with the default
                    // protocols.
                    if (cert == null)
                        return;

                    log.Debug($"Using HTTPS certificate {cert.Subject} issued by {cert.Issuer}");
                    // A certificate whose issuer equals its subject is treated as self-signed; it
                    // is only warned about and still used.
                    if (cert.Issuer == cert.Subject)
                    {
                        log.Warning("Certificate is self signed, browser may not trust this certificate and internal security audits will fail.");
                    }

                    HttpsEnabled = true;

                    // HTTP/3 runs over QUIC and needs TLS, which is why all three protocols are
                    // enabled only on the HTTPS branch.
                    listenOptions.Protocols = HttpProtocols.Http1AndHttp2AndHttp3;
                    listenOptions.UseHttps(cert);
                });
            });

            builder.Logging.ClearProviders();
            // Replaces the default providers, so framework log output goes only through the
            // program's own logger.
            builder.Logging.AddProvider(new LoggerProvider(log as Logger));

            builder.Services.AddRateLimiter(a =>
            {
                a.AddFixedWindowLimiter("fixed", options =>
                {
                    // A fixed one-second window: with APIRateLimit at 10, ten API calls pass per
                    // second, two more wait oldest first for the next window, and any further
                    // calls in that second are rejected.
                    options.PermitLimit = config.Global.Webserver.APIRateLimit;
                    options.Window = TimeSpan.FromSeconds(1);
                    options.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
                    options.QueueLimit = 2;
                });
            });

            if (config.Global.Webserver.APIResponseCompression)
            {
                builder.Services.AddResponseCompression(options =>
                {
                    options.EnableForHttps = true;
                    // Adds JSON and the listed font types to the default compressible MIME types;
                    // compression over HTTPS has to be enabled explicitly.
                    options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[] { "application/json", "font/ttf", "font/otf", "font/woff" });
                });
            }

            app = builder.Build();

            // This flag also decides whether the compression services were registered above, so
            // the middleware is never added without them.
            if (config.Global.Webserver.APIResponseCompression)
            {
                app.UseResponseCompression();
            }

            // Must come before the /stream endpoints run, since those handlers take websocket
            // upgrades.
            app.UseWebSockets();

            // The UI shell is one page, so the root, instance and remote routes and the fallback
            // all return it and the client-side code reads the path.
            app.MapGet("/", GetFrontPage);
            app.MapGet("/instance/{instance}", GetFrontPage);
            app.MapGet("/remote/{instance}", GetFrontPage);
            app.MapGet("/API", GetAPIBrowser);

            // Only API POSTs carry the fixed limiter policy; {*rest} takes any trailing segments
            // after the method name.
            app.MapPost("/API/{Module}/{Method}/{*rest}", APImodule.HandleRequest).RequireRateLimiting("fixed");

            app.MapGet("/fetch/{sessionId}/{*path}", FetchFile);
            app.MapPost("/post/{sessionId}/{*path}", PostFile);

            app.MapGet("/theme/{theme}/preview.png", GetThemePreview);
            app.MapGet("/theme/{theme}", GetThemeCSS);
            app.MapGet("/theme", GetThemeCSS);

            // The more specific two-segment route is listed first; the two patterns have different
            // segment counts and cannot overlap.
            app.Map("/stream/{remoteInstanceId}/{sessionId}", APImodule.HandleRemoteWebsocket);
            app.Map("/stream/{sessionId}", APImodule.HandleWebsocket);

            app.UseRateLimiter();

            // Catches any GET not matched above, so unknown deep links still load the UI.
            app.MapFallback(GetFrontPage);

            // Plugin static folders are added here, before the general web root handler and before
            // the server starts.
            RegisterPlugins();

            app.UseStaticFiles(new StaticFileOptions()
            {
                HttpsCompression = config.Global.Webserver.StaticResourceCompression
                         ? HttpsCompressionMode.Compress
                         : HttpsCompressionMode.DoNotCompress,
                OnPrepareResponse = (ctx) =>
                {
                    // Static assets are cached for a year (31536000 seconds), so changed files
                    // keep their old content in clients until the URL changes.
                    ctx.Context.Response.Headers.CacheControl = "public,max-age=31536000";
                }
            });

            // Maps every plugin folder that has a WebRoot/Plugin.js, not just the requested ones;
            // AddPluginStore skips names that are already mapped.
            if (config.Global.AMP.MapAllPluginStores)
            {
                MapAllPluginStores();
            }

            app.Start();
        }

        /// <summary>
        /// Serves a theme's preview image, returning 404 when the image is missing or resolves
        /// outside the web root.
        /// </summary>
        private async Task GetThemePreview(HttpContext context, string theme)
        {
            var response = context.Response;
            response.ContentType = "image/png";
            // Keeps only letters and hyphens, so separators and dots cannot reach the path;
            // "../dark-blue" becomes "dark-blue".
            theme = new string(theme.Where(c => char.IsLetter(c) || c == '-').ToArray());
            FileInfo previewImage = new FileInfo(Path.Combine(WebRootBase, "Themes", "AMPThemes", theme, "preview.png"));

            if (!previewImage.Exists)
            {
                response.StatusCode = 404;
                return;
            }

            // A second guard: the resolved full path has to stay under the web root, compared
            // without regard to case.
            if (!previewImage.FullName.StartsWith(WebRootBase, StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = 404;
                return;
            }

            await response.SendFileAsync(previewImage.FullName);
        }

        /// <summary>
        /// Serves theme CSS; a blank theme name falls back to the configured default theme.
        /// </summary>
        private async Task GetThemeCSS(HttpContext context, string theme)
        {
            var response = context.Response;
            response.ContentType = "text/css";
            theme = string.IsNullOrWhiteSpace(theme) ? config.Global.AMP.Theme : theme;
            theme = new string(theme.Where(c => char.IsLetter(c) || c == '-').ToArray());
            FileInfo themeFile = new FileInfo(Path.GetFullPath(Path.Combine(WebRootBase, "Themes", $"{theme}.css")));
            FileInfo amptheme = new FileInfo(Path.GetFullPath(Path.Combine(WebRootBase, "Themes", "AMPThemes", theme, $"{theme}.css")));
            // The flat Themes/{theme}.css wins over the nested AMPThemes/{theme}/{theme}.css when
            // both exist, and if neither exists the result is null.
            themeFile = new[] { themeFile, amptheme }.FirstOrDefault(c => c.Exists);

            if (themeFile == null)
            {
                response.StatusCode = 404;
                return;
            }

            if (!themeFile.FullName.StartsWith(WebRootBase, StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = 404;
                return;
            }

            await response.SendFileAsync(themeFile.FullName);
        }

        /// <summary>
        /// Takes a multipart upload for an existing session and hands the first file to the
        /// transfer handler under a virtual URI built from the path.
        /// </summary>
        private async Task PostFile(HttpContext context, string sessionId, string path)
        {
            var response = context.Response;
            var request = context.Request;

            if (transferHandler is null)
            {
                response.StatusCode = 404;
                return;
            }

            string UserAgent = request.Headers.UserAgent.ToString();
            IPAddress Source = config.Global.Webserver.GetEndpointAddress(request);

            WebSession session = APImodule.GetSession(Source, sessionId, UserAgent);
            // A bad session, a non-form body or a form without files all get 404, so the caller
            // cannot tell these cases apart.
            if (session is null || request.HasFormContentType == false || request.Form.Files.Count == 0)
            {
                response.StatusCode = 404;
                return;
            }

            // Sets the current session before the transfer handler runs so downstream code sees
            // who is acting.
            AmpSession.Current = session;

            Uri URI = new Uri("vds://vds/" + path, UriKind.Absolute);
            // Only the first uploaded file is used; any extra files in the form are ignored.
            var file = request.Form.Files[0];

            await using (Stream fileStream = file.OpenReadStream())
            {
                var result = await transferHandler.SetFileAsync(URI, session, fileStream);
                // Only an exact true result maps to 200; false or null becomes 500.
                response.StatusCode = result is true ? 200 : 500;
            }
        }

        /// <summary>
        /// Streams a file from the transfer handler as a forced download, for a valid session only.
        /// </summary>
        private async Task FetchFile(HttpContext context, string sessionId, string path)
        {
            var response = context.Response;
            var request = context.Request;

            if (transferHandler is null) {
                response.StatusCode = 404;
                return;
            }

            string UserAgent = request.Headers.UserAgent.ToString();
            IPAddress Source = config.Global.Webserver.GetEndpointAddress(request);

            WebSession session = APImodule.GetSession(Source, sessionId, UserAgent);
            if (session is null)
            {
                response.StatusCode = 404;
                return;
            }

            AmpSession.Current = session;

			// The request path is appended to a fixed virtual scheme and host, and the transfer
			// handler resolves that URI against the session.
			Uri URI = new Uri("vds://vds/" + path, UriKind.Absolute);

            FileInfo file = transferHandler.GetFile(URI, session);

            // Covers both a null result and a FileInfo that points at a missing file, and both
            // answer 404.
            if (file is not null && file.Exists)
            {
                response.Headers.Append("Content-Disposition", "attachment");
                response.Headers.Append("Content-Type", "application/octet-stream");
                response.StatusCode = 200;
                // The security headers are applied after the status is set and before the body
                // starts, while headers can still change.
                ApplySecurity(response);
                await response.SendFileAsync(file.FullName);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        /// <summary>
        /// Called whenever features change; it refreshes the API methods and re-reads the transfer
        /// handler, which may become null again.
        /// </summary>
        public void PushMethodsFeatureRefresh(IFeatureManager features)
        {
            APImodule.PushMethodsFeatureRefresh(features);
            transferHandler = features.RequestFeature<IWSTransferHandler>();
        }

        public async Task GetFrontPage(HttpContext context, string Instance)
        {
            // The suspended page replaces the normal UI on every front-page route while the
            // suspended flag is set.
            string filePath = config.Global.AMP.Suspended ?
                Path.Combine(WebRootBase, "Suspended.html") :
                Path.Combine(WebRootBase, "AMP.html");

            var response = context.Response;
            response.StatusCode = 200;
            response.Headers.ContentType = "text/html";

            ApplySecurity(response);
            await response.SendFileAsync(filePath);
        }

        public async Task GetAPIBrowser(HttpContext context)
        {
            var response = context.Response;
            ApplySecurity(response);
            FileInfo filePath = new FileInfo(Path.Combine(WebRootBase, "APIBrowser.html"));

            response.StatusCode = 200;
            response.Headers.ContentType = "text/html";

            await response.SendFileAsync(filePath.FullName);
        }

        /// <summary>
        /// Builds the CSP frame-ancestors value from the configured origins, defaulting to 'self'.
        /// </summary>
        private string GetFrameAncestorsDirective()
        {
            if (config.Global.Webserver.IFrameAllowedOrigins is null || config.Global.Webserver.IFrameAllowedOrigins.Count == 0)
            {
                return "'self'";
            }

            var directives = new List<string>();

            foreach (var rawOrigin in config.Global.Webserver.IFrameAllowedOrigins)
            {
                // Null and blank entries are skipped; "self" with or without quotes becomes the
                // single keyword 'self'.
                string origin = rawOrigin?.Trim();

                if (string.IsNullOrWhiteSpace(origin))
                {
                    continue;
                }

                if (origin.Equals("'self'", StringComparison.OrdinalIgnoreCase) ||
                    origin.Equals("self", StringComparison.OrdinalIgnoreCase))
                {
                    if (!directives.Contains("'self'"))
                    {
                        directives.Add("'self'");
                    }

                    continue;
                }

                // Only bare http or https origins pass: a path other than "/", a query or a
                // fragment causes a warning and the entry is skipped.
                if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
                    ((!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/") ||
                     !string.IsNullOrEmpty(uri.Query) ||
                     !string.IsNullOrEmpty(uri.Fragment)))
                {
                    log.Warning($"Ignoring invalid iframe origin '{origin}'. Expected an origin such as https://example.com");
                    continue;
                }

                // Scheme, host and any non-default port are kept, and a trailing slash is dropped;
                // entries with the same scheme, host and port are added once, ignoring case.
                string normalizedOrigin = uri.GetLeftPart(UriPartial.Authority);

                if (!directives.Contains(normalizedOrigin, StringComparer.OrdinalIgnoreCase))
                {
                    directives.Add(normalizedOrigin);
                }
            }

            // If every entry was rejected, this falls back to 'self' instead of an empty
            // directive.
            return directives.Count > 0 ? string.Join(' ', directives) : "'self'";
        }

        /// <summary>
        /// Recomputes frame-ancestors on each call, so changes to the configured origins apply to
        /// the next response.
        /// </summary>
        public void ApplySecurity(HttpResponse response)
        {
            string frameAncestors = GetFrameAncestorsDirective();

            // X-Frame-Options can express only same-origin here, so it is set for 'self' and
            // removed when a list of origins is allowed, leaving CSP to decide.
            if (frameAncestors == "'self'")
            {
                response.Headers.XFrameOptions = "SAMEORIGIN";
            }
            else
            {
                response.Headers.Remove("X-Frame-Options");
            }

            response.Headers.XContentTypeOptions = "nosniff";

            // The full policy is sent only over HTTPS; over HTTP a CSP is sent only when custom
            // frame ancestors need one, and it carries just that directive.
            if (HttpsEnabled)
            {
                response.Headers.ContentSecurityPolicy =
                    $"default-src 'self'; script-src 'unsafe-inline' 'self' 'unsafe-eval' *.caldanix.example; style-src 'self' 'unsafe-inline'; img-src *; font-src 'self'; connect-src 'self' *.caldanix.example; frame-ancestors {frameAncestors}";
            }
            else if (frameAncestors != "'self'")
            {
                response.Headers.ContentSecurityPolicy = $"frame-ancestors {frameAncestors}";
            }
        }

        /// <summary>
        /// Names of plugins whose web roots are already mapped, which AddPluginStore checks to
        /// avoid mapping one twice.
        /// </summary>
        public List<string> LoadedPluginStores { get; private set; }
        public event EventHandler<EventArgs> NodeCacheInvalidated;

        private void MapAllPluginStores()
        {
            // Throws if the plugins folder does not exist, since Directory.GetDirectories needs an
            // existing path.
            Directory.GetDirectories(PluginsOriginBase)
                      .Where(d => File.Exists(Path.Combine(d, "WebRoot", "Plugin.js")))
                      .Select(d => new DirectoryInfo(d).Name)
                      .ForEach(AddPluginStore);
        }

        /// <summary>
        /// Only queues the name; nothing is mapped until RegisterPlugins runs during configuration.
        /// </summary>
        public void RequestPluginStore(string PluginName)
        {
            PluginsToLoad.Add(PluginName);
        }

        /// <summary>
        /// Because of the early return, routes in PluginRoutes are mapped only when at least one
        /// plugin store was requested.
        /// </summary>
        public void RegisterPlugins()
        {
            if (PluginsToLoad.Count == 0)
            {
                return;
            }

            foreach (var PluginName in PluginsToLoad)
            {
                AddPluginStore(PluginName);
            }

            foreach (KeyValuePair<string, Delegate> route in PluginRoutes)
            {
				app.Map(route.Key, route.Value);
			}

            // Clearing the queue means a later call maps only new requests, but PluginRoutes is
            // not cleared and is mapped again.
            PluginsToLoad.Clear();
        }

        /// <summary>
        /// Mounts a plugin's WebRoot folder at /Plugins/{name}, with the same year-long caching as
        /// the main web root.
        /// </summary>
        private void AddPluginStore(string PluginName)
        {
            // With NoUI set, no plugin static content is ever mapped.
            if (config.Global.Webserver.NoUI)
            {
                return;
            }

            if (LoadedPluginStores.Contains(PluginName))
            {
                // Already loaded
                return;
            }

            var rootPath = Path.Combine(PluginsOriginBase, PluginName, "WebRoot");

            if (!Directory.Exists(rootPath))
            {
                // Plugin does not have a web root
                return;
            }

            log.Developer($"Mapping plugin store {PluginName} to {rootPath}");

            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new PhysicalFileProvider(rootPath),
                RequestPath = "/Plugins/" + PluginName,
                HttpsCompression = HttpsCompressionMode.Compress,
                OnPrepareResponse = (ctx) =>
                {
                    ctx.Context.Response.Headers.CacheControl = "public,max-age=31536000";
                },
            });

            // The name is recorded only after a successful mapping, so a plugin without a WebRoot
            // can be tried again later.
            LoadedPluginStores.Add(PluginName);
        }

        /// <summary>
        /// The signature every plugin route method must match: the context plus the remaining path
        /// text.
        /// </summary>
        public delegate Task PluginRouteHandler(HttpContext context, string Rest);

        public void AddPluginRoute(string RoutePath, MethodInfo handler, object source)
        {
            // CreateDelegate throws if the method does not match PluginRouteHandler or cannot bind
            // to source.
            PluginRouteHandler handle = handler.CreateDelegate<PluginRouteHandler>(source);
            PluginRoutes.Add(RoutePath, handle);
        }

        public IEnumerable<WebSessionSummary> GetActiveSessions()
        {
            return APImodule.GetActiveSessions();
        }

        public void EndSession(Guid Id)
        {
            APImodule.EndSession(Id);
        }

        /// <summary>
        /// Repeat calls are ignored; if ConfigureWebserver throws, Running stays false.
        /// </summary>
        public void Start()
        {
            if (Running == true)
                return;

            ConfigureWebserver();

            Running = true;

            log.Info($"Webserver started on {BindURL}");

            // The metrics loop runs in the background and stops when the host starts shutting
            // down.
            Task.Run(() => HandleBroadcastMetrics(app.Lifetime.ApplicationStopping));
        }

        /// <summary>
        /// Pushes a Core status snapshot every MetricsPollInterval until Running clears or the host
        /// begins stopping.
        /// </summary>
        private async Task HandleBroadcastMetrics(CancellationToken cancellationToken)
        {
            // Read once before the loop, so the "Core" module has to be registered before Start;
            // AddCoreModule runs earlier in ConfigureWebserver.
            WebMethods WMO = APImodule.WebMethodObjects["Core"] as WebMethods;

            while (Running && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    Broadcast(
                        new PushedMessage<WebMethods.StatusResponse>("Core", "Metrics", WMO.GetStatus(), 5)
                    );
                }
                catch (Exception ex)
                {
                    // A failed broadcast is logged at debug level and the loop keeps going.
                    log.Debug($"Unable to broadcast metrics: {ex.Message}");
                }

                try
                {
                    // Cancelling the delay lets shutdown end the loop at once instead of waiting
                    // out the interval.
                    await Task.Delay(config.Global.Monitoring.MetricsPollInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Tries a certificate file first, then the local machine store by domain or serial, and
        /// returns null to mean plain HTTP.
        /// </summary>
        private X509Certificate2 GetCertificate()
        {
            X509Certificate2 result = null;

            if (!string.IsNullOrWhiteSpace(config.Global.Webserver.CertificatePath) && File.Exists(config.Global.Webserver.CertificatePath))
            {
                try
                {
                    result = new X509Certificate2(config.Global.Webserver.CertificatePath, config.Global.Webserver.CertificatePassword);
                    return result;
                }
                catch (Exception ex)
                {
                    // A file that exists but fails to load falls back to HTTP and does not go on
                    // to the store lookup.
                    log.Error("Unable to load certificate from file, using HTTP instead.");
                    log.WriteException(ex);
                    return null;
                }
            }


            if (OperatingSystem.IsLinux()) // Linux cannot import local machine store certificates
            {
                return null;
            }

            // With neither a domain nor a serial set, HTTP is used without opening the store.
            if (string.IsNullOrWhiteSpace(config.Global.Webserver.CertificateDomain) && string.IsNullOrWhiteSpace(config.Global.Webserver.CertificateSerial))
            {
                return null;
            }

            using X509Store store = new X509Store(StoreLocation.LocalMachine);

            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection foundCerts = null;

            // The domain takes precedence: when both are set, the serial is not used.
            if (!string.IsNullOrWhiteSpace(config.Global.Webserver.CertificateDomain))
            {
                // The last argument asks for valid certificates only, so the loop below sees only
                // certificates that pass chain validation.
                foundCerts = store.Certificates.Find(X509FindType.FindBySubjectName, config.Global.Webserver.CertificateDomain, true);
            }
            else if (!string.IsNullOrWhiteSpace(config.Global.Webserver.CertificateSerial))
            {
                foundCerts = store.Certificates.Find(X509FindType.FindBySerialNumber, config.Global.Webserver.CertificateSerial, true);
            }

            if (foundCerts is not null)
            {
                if (foundCerts.Count > 0)
                {
                    // The first certificate that is not expired and has a private key is returned,
                    // even when several match.
                    for (int i = 0; i < foundCerts.Count; i++)
                    {
                        X509Certificate2 cert = foundCerts[i];

                        if (cert.NotAfter < DateTime.UtcNow)
                        {
                            continue; // Expired
                        }

                        if (!cert.HasPrivateKey)
                        {
                            continue;
                        }

                        return cert;
                    }

                    // Reached when matches exist but every one was expired or lacked a private
                    // key; configured store settings that cannot be met throw instead of falling
                    // back to HTTP.
                    throw new CertificateException("A certificate with the suppled serial number/domain was found, but it does not have a private key associated with it.");
                }
                else
                {
                    throw new CertificateException("No certificate with the supplied serial number or domain could be found in the local machine store. Either install the requested certificate into your local certificate store, or remove the value from CertificateDomain/CertificateSerial.");
                }
            }
            return result;
        }

        /// <summary>
        /// Closes websocket sessions before stopping the host, then stopping the host cancels the
        /// metrics loop's token.
        /// </summary>
        public async Task StopAsync()
        {
            if (Running == false)
                return;

            Running = false;

            await APImodule.EndAllWebsocketSessionsAsync().ConfigureAwait(false);
            await app.StopAsync().ConfigureAwait(false);

            log.Info("Web server shutdown.");
        }

        public static void AddNoCacheHeaders(HttpResponse response)
        {
            // Expires "-1" is an invalid date, which HTTP caches treat as already expired;
            // together with the other headers it stops any caching.
            response.Headers.CacheControl = "no-cache, no-transform, no-store, max-age=0";
            response.Headers.Pragma = "no-cache";
            response.Headers.Expires = "-1";
        }

        /// <summary>
        /// Adding a module name that is already registered throws from Dictionary.Add.
        /// </summary>
        public void AddWebMethods(WebMethodsBase MethodsInstance, string ModuleName)
        {
            APImodule.WebMethodObjects.Add(ModuleName, MethodsInstance);

            // Providers that raise NodeCacheInvalidated trigger a refresh of the cached
            // permissions spec.
            if (MethodsInstance is IPermissionNodesProvider nmeh)
                nmeh.NodeCacheInvalidated += Nodes_NodeCacheInvalidated;
        }

        private void Nodes_NodeCacheInvalidated(object sender, EventArgs e)
        {
            APImodule.baseMethods?.InvalidatePermissionsSpecCache();
        }

        /// <summary>
        /// Evaluated lazily on each enumeration, one tree per registered module, each built with
        /// pu.
        /// </summary>
        public IEnumerable<PermissionsTreeNode> PermissionNodes => APImodule.WebMethodObjects.Select(wmo => wmo.Value.GetPermissions(pu));

        public IEnumerable<IPermissionNodesProvider> PermissionProviders => APImodule.WebMethodObjects.Values.OfType<IPermissionNodesProvider>();

        public Dictionary<string, Dictionary<string, MethodInfoSummary>> GetAllModuleSpecs(bool AnonymousOnly = false)
        {
            // AnonymousOnly is passed through to each module's method list.
            return APImodule.WebMethodObjects.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GetMethodList(AnonymousOnly));
        }

        public Dictionary<string, Dictionary<string, string>> GetAllModuleUserActions()
        {
            return APImodule.WebMethodObjects.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GetUserActionList());
        }

        /// <summary>
        /// The Broadcast overloads only wrap the message and forward it, with an optional required
        /// permission as a string or an enum.
        /// </summary>
        public void Broadcast<T>(string plugin, string msgType, T data = default)
        {
            APImodule.Broadcast(new PushedMessage<T>(plugin, msgType, data));
        }

        public void Broadcast<T>(string plugin, string msgType, string requiredPermission, T data = default)
        {
            APImodule.Broadcast(new PushedMessage<T>(plugin, msgType, data), requiredPermission);
        }

        public void Broadcast(string plugin, string msgType, string requiredPermission = null)
        {
            APImodule.Broadcast(new PushedMessage(plugin, msgType), requiredPermission);
        }

        public void Broadcast(PushedMessage message)
        {
            APImodule.Broadcast(message);
        }

        public void Broadcast(PushedMessage message, string requiredPermission)
        {
            APImodule.Broadcast(message, requiredPermission);
        }

        public void Broadcast<T>(string plugin, string msgType, Enum requiredPermission, T data = default)
        {
            APImodule.Broadcast(new PushedMessage<T>(plugin, msgType, data), requiredPermission);
        }

        public void Broadcast(string plugin, string msgType, Enum requiredPermission = null)
        {
            APImodule.Broadcast(new PushedMessage(plugin, msgType), requiredPermission);
        }

        public void Broadcast(PushedMessage message, Enum requiredPermission)
        {
            APImodule.Broadcast(message, requiredPermission);
        }

        /// <summary>
        /// Creates a session without a login, recording the reason supplied, through ApiService.
        /// </summary>
        public IWebSession InjectSession(string Username, IPAddress Source, string UserAgent, string InjectReason)
        {
            return APImodule.InjectSession(Username, Source, UserAgent, InjectReason);
        }

        public IWebSession GetSession(Guid SessionId)
        {
            return APImodule.GetSessionById(SessionId);
        }
    }
}
