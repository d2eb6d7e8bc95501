/*
 * Declares typed publish/subscribe messaging; subscribing returns a Guid token used to
 * unsubscribe.
 */
using System;

namespace Draberia.Interfaces
{
    interface IEventAggregator
    {
        void Publish<T>(T message);

        Guid Subscribe<T>(Action<T> action);

        void Unsubscribe(Guid token);

        void ClearSubscriptions();
    }
}
