/*
 * Handles each WebSocket session by deserializing every incoming text into a BrowserMessage and
 * storing it in the server's shared static caches, replacing any earlier entry under the same key.
 */
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // Tells WebSocketSharp to ignore the extensions a client requests in its handshake.
            IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var document = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            // Messages with a process id are keyed by it, others by lowercased process name, which
            // matches the lowercased lookup in FindBrowserMessage.
            if (document.ProcessId != null)
            {
                DocumentSocketServer.DocumentCacheById[document.ProcessId.Value] = document;
            }
            else
            {
                DocumentSocketServer.DocumentCacheByProcessName[document.ProcessName.ToLower()] = document;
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
}
