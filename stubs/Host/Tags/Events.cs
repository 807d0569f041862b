// Stand-in for the host application's event hub and the tag-source events the parts publish or
// receive.
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Common.Plugins.Timelines.Tags
{
    public interface IEventHub
    {
        void Publish<T>(T message);

        IDisposable Subscribe<T>(Action<T> handler);
    }

    public class EventHub : IEventHub
    {
        private readonly object _sync = new();
        private readonly List<(Type Type, Action<object> Handler)> _handlers = new();

        public void Publish<T>(T message)
        {
            Action<object>[] handlers;
            lock (_sync)
                handlers = _handlers.Where(h => h.Type.IsInstanceOfType(message)).Select(h => h.Handler).ToArray();
            foreach (var handler in handlers)
                handler(message);
        }

        public IDisposable Subscribe<T>(Action<T> handler)
        {
            var entry = (typeof(T), (Action<object>)(m => handler((T)m)));
            lock (_sync)
                _handlers.Add(entry);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (_sync) _handlers.Remove(entry); });
        }
    }

    /// <summary>Published once the host's tag source service has loaded its instances.</summary>
    public class TagSourceServiceInitializedEvent
    {
    }

    public class ServerTagCacheUpdatedEvent
    {
        public ServerTagCacheUpdatedEvent(SettingsServer server, ExceptionInfo error)
        {
            Server = server;
            Error = error;
        }

        public SettingsServer Server { get; }

        /// <summary>Null when the update succeeded.</summary>
        public ExceptionInfo Error { get; }
    }

    public class ServerTagSourceServerBeforeChangeEvent
    {
        public ServerTagSourceServerBeforeChangeEvent(string newServerUrl, string oldServerUrl)
        {
            NewServerUrl = newServerUrl;
            OldServerUrl = oldServerUrl;
        }

        public string NewServerUrl { get; }
        public string OldServerUrl { get; }
    }
}

namespace Oblatix.ManicTime.Shared
{
    /// <summary>An exception as it is reported and stored: type and message.</summary>
    public class ExceptionInfo
    {
        public string Type { get; set; }
        public string Message { get; set; }

        public static ExceptionInfo Create(Exception ex) => new() { Type = ex.GetType().FullName, Message = ex.Message };

        public override string ToString() => $"{Type}: {Message}";
    }
}
