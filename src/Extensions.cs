/*
 * Adds a Send overload to websocket-sharp sockets that serializes any object to JSON, logs it and
 * sends it as text.
 */
namespace Resto.Front.Api.QrServicePlugin
{
    using Newtonsoft.Json;
    using WebSocketSharp;

    public static class Extensions
    {
        public static void Send(this WebSocket socket, object request)
        {
            var json = JsonConvert.SerializeObject(request);
            PluginContext.Log.Info(json);
            socket.Send(json);
        }
    }
}
