/*
 * Routes each published message to the handlers subscribed for exactly its type T, and each
 * handler is keyed by the Guid token that Subscribe returns and that Unsubscribe later takes.
 */
using Draberia.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Draberia.Services
{
    /// <summary>
    /// Keeps handlers by message type. Publish calls a snapshot of them, because handlers may
    /// subscribe and unsubscribe while being called; the token refresh publishes from a timer
    /// thread, so every access is locked.
    /// </summary>
    internal class EventAggregator : IEventAggregator
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Type, Dictionary<Guid, Delegate>> _handlers = new Dictionary<Type, Dictionary<Guid, Delegate>>();

        public void Publish<T>(T message)
        {
            Action<T>[] handlers;
            lock (_lock)
            {
                if (!_handlers.TryGetValue(typeof(T), out var byToken))
                {
                    return;
                }
                // Subscribe<T> is the only writer under typeof(T), so every delegate here is an
                // Action<T>; ToArray copies them before the lock is released.
                handlers = byToken.Values.Cast<Action<T>>().ToArray();
            }

            foreach (var handler in handlers)
            {
                // Handlers run outside the lock, in order; one that throws ends the loop and the
                // exception reaches the publisher.
                handler(message);
            }
        }

        public Guid Subscribe<T>(Action<T> action)
        {
            var token = Guid.NewGuid();
            lock (_lock)
            {
                if (!_handlers.TryGetValue(typeof(T), out var byToken))
                {
                    // The first subscriber for a type creates its map; emptied maps are kept.
                    byToken = new Dictionary<Guid, Delegate>();
                    _handlers.Add(typeof(T), byToken);
                }
                byToken.Add(token, action);
            }
            return token;
        }

        public void Unsubscribe(Guid token)
        {
            lock (_lock)
            {
                foreach (var byToken in _handlers.Values)
                {
                    // Tokens are fresh Guids, so this removes at most one handler; an unknown
                    // token does nothing.
                    byToken.Remove(token);
                }
            }
        }

        public void ClearSubscriptions()
        {
            lock (_lock)
            {
                _handlers.Clear();
            }
        }
    }
}
