/*
 * Runs a local WebSocket server for browser extensions and answers tracker queries from what they
 * sent. Extension sessions fill two static caches, and GetDocument and IsPrivate read them through
 * FindBrowserMessage, which tries the process id before the process name. GetDocument then builds
 * a DocumentInfo, deriving a missing name or group from the document type. A timer retries
 * starting the server until one start succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp;
using WebSocketSharp.Server;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.Socket
{
    public class DocumentSocketServer
    {
        /// <summary>
        /// Both caches are static, so every server instance and every static query share the same
        /// entries.
        /// </summary>
        public static LruCache<int, BrowserMessage> DocumentCacheById { get; private set; } =
            new LruCache<int, BrowserMessage>(null, TimeSpan.FromMinutes(10));

        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; } =
            new LruCache<string, BrowserMessage>(null, TimeSpan.FromMinutes(10));

        private readonly int _port;

        /// <summary>
        /// Maps executable names to the key the extension stores under; msedge.exe maps to chrome
        /// too, so Edge lookups fall back to entries stored under chrome.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
        {
            ["chrome.exe"] = "chrome",
            ["msedge.exe"] = "chrome"
        };

        private WebSocketServer _wss;

        public DocumentSocketServer()
        {
            _port = 12345;
            // Ticks every five minutes, but TryStart returns at once while a server exists, so
            // ticks only matter after a failed start.
            var timer = new Timer()
            {
                AutoReset = true,
                Interval = TimeSpan.FromMinutes(5d).TotalMilliseconds
            };
            timer.Elapsed += (sender, args) => TryStart();
            timer.Start();
            TryStart();
        }

        public static DocumentInfo GetDocument(string processName, int processId)
        {
            BrowserMessage e = FindBrowserMessage(processName, processId);

            if (e == null)
            {
                return null;
            }

            return ProcessBrowserMessage(e);
        }

        private static DocumentInfo ProcessBrowserMessage(BrowserMessage e)
        {
            if (e.DocumentType == null)
            {
                return ProcessDocumentPrivate(e);
            }

            string documentType = e.DocumentType;
            // An explicit DocumentName wins; otherwise it is derived by type, and a null result,
            // such as a url that ExtractUrl cannot parse, makes GetDocument return null.
            string documentName = e.DocumentName ?? MapGetDocumentName(e.Document, documentType);

            if (documentName == null)
            {
                return null;
            }

            // Example for type files: name "C:\docs\report.txt" gives group "report.txt"; for url
            // the group is the URI host, and other types reuse the name.
            string documentGroupName = e.DocumentGroup ?? MapGetDocumentGroupName(documentName, documentType);

            return new DocumentInfo
            {
                DocumentGroupName = documentGroupName,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = e.Title
            };
        }

        private static DocumentInfo ProcessDocumentPrivate(BrowserMessage e)
        {
            // Mutates the cached message, so later lookups see type private directly, and the
            // recursive call cannot come back here because the type is no longer null.
            e.DocumentType = "private";
            e.Document = e.Url;
            return ProcessBrowserMessage(e);
        }

        private static string MapGetDocumentName(string document, string documentType)
        {
            switch (documentType)
            {
                case "url":
                    Uri uri = UrlHelper.ExtractUrl(document);
                    if (uri == null)
                    {
                        return null;
                    }

                    return uri.ToString();
                default:
                    return document;
            }
        }

        private static string MapGetDocumentGroupName(string documentName, string documentType)
        {
            switch (documentType)
            {
                case "url":
                    Uri uri = UrlHelper.ExtractUrl(documentName);
                    if (uri == null)
                    {
                        return null;
                    }

                    return uri.Host;

                case "files":
                    return Path.GetFileName(documentName);
                default:
                    return documentName;
            }
        }

        public static bool IsPrivate(string processName, int processId)
        {
            var browser = FindBrowserMessage(processName, processId);

            switch (browser)
            {
                case BrowserMessage e:
                    // Only an explicit true flag marks the process private; a missing message or
                    // flag counts as not private.
                    if (e.IsPrivate != null)
                    {
                        return e.IsPrivate.Value;
                    }

                    return false;

                default:
                    return false;
            }
        }

        private static BrowserMessage FindBrowserMessage(string processName, int processId)
        {
            var message = DocumentCacheById.GetValueOrDefault(processId);

            if (message == null)
            {
                // The name is lowercased before the map lookup, matching the map's lowercase keys;
                // an unmapped name falls back to itself, lowercased.
                var mappedProcessName = _mapProcessNames.GetValueOrDefault(processName.ToLower());

                var processNameKey = mappedProcessName?.ToLower() ?? processName.ToLower();

                message = DocumentCacheByProcessName.GetValueOrDefault(processNameKey);
            }

            return message;
        }

        private void TryStart()
        {
            //// Запускаем сервер только если он не запущен
            if (_wss != null)
            {
                return;
            }

            // Tries port 12345, then 12346 if the first start throws.
            for (var i = 0; i < 2; i += 1)
            {
                try
                {
                    _wss = new WebSocketServer("ws://127.0.0.1:" + (_port + i));

                    _wss.Log.Level = LogLevel.Error;
                    // Every log entry at error level is wrapped in an Exception and written to the
                    // application error log.
                    _wss.Log.Output = (LogData d, string s) => ApplicationLog.WriteError(new Exception(d.ToString()));

                    _wss.AddWebSocketService<DocumentExtension>("/", behavior => behavior.OriginValidator =
                        origin => origin == null || origin.Contains("-extension://"));
                    _wss.Start();

                    ApplicationLog.WriteInfo("Запущен сервер для веб-расширений на: " + (_port + i));
                    return;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    // Clearing the field lets the next loop pass or a later timer tick try again.
                    _wss = null;
                }
            }
        }
    }
}
