/*
 * Receives JSON messages from a browser extension over a loopback WebSocket and turns the latest
 * one for a process into a document and a private-or-not status for the tracker. Each message is
 * kept in one of two static caches: under its process id when it has one, otherwise under its
 * lowercased process name. Lookups try the id cache first, then the name cache, mapping some
 * browser names onto the name the extension reports. A constructor call must happen before any
 * lookup, because the static caches are null until one runs. The constructor also starts the
 * server and a timer that restarts it when it is not listening.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.Text.Json.Serialization;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


namespace Plugins.Socket
{
    public class BrowserMessage
    {
        public string ProcessName { get; set; }

        public int? ProcessId { get; set; }

        public string Title { get; set; }

        public bool? IsPrivate { get; set; }

        public string Url { get; set; }

        public string? DocumentType { get; set; }

        public string? Document { get; set; }

        public string? DocumentName { get; set; }

        public string? DocumentGroup { get; set; }

    }
    public partial class DocumentSocketServer
    {
        private int interval = 0;
        private WebSocketServer socket;
        /// <summary>
        /// Static, so every instance shares them; constructing another server replaces both caches
        /// and drops what they held.
        /// </summary>
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        public DocumentSocketServer()
        {
            // Both caches get REMOVE_MINUTES as their timeout and no size limit.
            TimeSpan? cacheTimeout = TimeSpan.FromMinutes(REMOVE_MINUTES);

            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(
                maxSize: null,
                cacheTimeout: cacheTimeout,
                decayOnAccess: false
            );

            DocumentCacheById = new LruCache<int?, BrowserMessage>(
                maxSize: null,
                cacheTimeout: cacheTimeout,
                decayOnAccess: false
            );

            // Started at once, so a failure here is retried only when the timer fires a minute
            // later.
            StartSocketServer();

            // AutoReset makes the timer fire every minute, not just once.
            var timer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = REENTER_MINTUES,
            };

            timer.Elapsed += timer_Elapsed;
            timer.Start();
        }

        public static DocumentInfo? GetDocument(string processName, int? processId)
        {
            var message = GetMessageByProcess(processName, processId);
            if (message is null)
            {
                return null;
            }

            return GetDocument(message);
        }

        /// <summary>
        /// A message with no DocumentType is treated as a URL page. Otherwise the explicit
        /// DocumentName and DocumentGroup win, and each missing one is derived from Document and
        /// the type.
        /// </summary>
        private static DocumentInfo? GetDocument(BrowserMessage message)
        {
            if (message.DocumentType is null)
            {
                return GetUrlDocument(message);
            }

            string documentType = message.DocumentType!;

            string? resolvedDocumentName = message.DocumentName;
            if (resolvedDocumentName is null)
            {
                resolvedDocumentName = GetDocumentName(message.Document, documentType);
            }

            // For a Url document this is reached when the URL does not parse, and the message then
            // yields no document.
            if (resolvedDocumentName is null)
            {
                return null;
            }

            string? documentGroup = message.DocumentGroup;
            if (documentGroup is null)
            {
                documentGroup = GetDocumentGroup(resolvedDocumentName, documentType);
            }

            return new DocumentInfo
            {
                DocumentGroupName = documentGroup,
                DocumentName = resolvedDocumentName,
                DocumentType = documentType,
                Title = message.Title
            };
        }

        /// <summary>
        /// Writes into the cached message itself, so later lookups of the same message skip this
        /// branch. The recursion ends because DocumentType is no longer null.
        /// </summary>
        private static DocumentInfo? GetUrlDocument(BrowserMessage message)
        {
            message.Document = message.Url;
            message.DocumentType = "Url";

            return GetDocument(message);
        }

        /// <summary>
        /// A Url is given back in the form the parsed Uri prints. Any other type uses the document
        /// string as it is, null included.
        /// </summary>
        private static string? GetDocumentName(string? document, string documentType)
        {
            if (documentType == "Url")
            {
                var uri = UriParserHelper.TryParse(document);
                if (uri is null)
                {
                    return null;
                }
                return uri.ToString();
            }
            return document;
        }

        /// <summary>
        /// For example, a Url whose host is h gives the group h. A UrlServer path gives its last
        /// segment, as Path.GetFileName splits it. Any other type groups by the name itself.
        /// </summary>
        private static string? GetDocumentGroup(string documentPathOrName, string documentType)
        {
            if (documentType == "Url")
            {
                var uri = UriParserHelper.TryParse(documentPathOrName);
                if (uri is null)
                {
                    return null;
                }
                return uri.Host;
            }

            if (documentType == "UrlServer")
            {
                return System.IO.Path.GetFileName(documentPathOrName);
            }

            return documentPathOrName;
        }

        /// <summary>
        /// Gives null when no message is cached for the process. A cached message without the flag
        /// also gives null.
        /// </summary>
        public static bool? IsPrivate(string processName, int? processId)
        {
            var data = GetMessageByProcess(processName, processId);
            if (data is null)
            {
                return null;
            }

            return data.IsPrivate;
        }

        /// <summary>
        /// A message stored by id shadows any stored under the name. For example, a process named
        /// MicrosoftEdge with no id match is looked up as "chrome". An unmapped name is looked up
        /// lowercased, matching how OnMessage stores names.
        /// </summary>
        private static BrowserMessage? GetMessageByProcess(string processName, int? processId)
        {
            var message = DocumentCacheById.GetValueOrDefault(processId);
            if (message is null)
            {
                // The mapped value is lowercased too, so map entries may use any case.
                string? mappedProcessName = _mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower();
                message = DocumentCacheByProcessName.GetValueOrDefault(mappedProcessName ?? processName.ToLower());
            }

            return message;
        }

        /// <summary>
        /// Keys must be lowercase, since they are matched against the lowercased process name.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
        {
            { "microsoftedge", "chrome" },
            { "comet", "chrome" },
            { "brave", "chrome" },
            { "adblock", "chrome" },
            { "opera", "chrome" },
        };

        private void timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            StartSocketServer();
        }


    }

    /// <summary>
    /// WebSocketSharp creates one of these per connection on the "/" service. All connections write
    /// into the same static caches.
    /// </summary>
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // The server then ignores the extensions a client asks for in its handshake, such as
            // compression.
            IgnoreExtensions = true;

        }

        /// <summary>
        /// The latest message replaces the earlier one for the same key. A message with an id goes
        /// only to the id cache, so a name lookup will not find it.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            if (!message.ProcessId.HasValue)
            {
                DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
            }
            else
            {
                DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
            }
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {

        }


    }

    /// <summary>
    /// Creating the retriever creates the server, which sets up the caches and starts listening.
    /// </summary>
    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        private DocumentSocketServer socket;
        public SocketDocumentRetreiver()
        {
            this.socket = new DocumentSocketServer();
        }
        public DocumentInfo? GetDocument(ApplicationInfo application)
        {
            var message = DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
            return message;
        }
    }

    public class SocketPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as a ready instance, so the server starts while services are configured,
            // not when the retriever is first resolved.
            services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());
            services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
        }
    }

    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Higher)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        /// <summary>
        /// No cached message gives null, leaving the status to other providers; otherwise the
        /// private flag chooses the status.
        /// </summary>
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            return isPrivate switch
            {
                null => null,
                false => ApplicationStatus.Active,
                true => ApplicationStatus.ActiveButPrivate,
            };
        }
    }
}
