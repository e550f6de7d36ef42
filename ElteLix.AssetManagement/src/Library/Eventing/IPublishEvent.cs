/*
 * Exposes the PublishEvent event, with PublishEventArgs, to subscribers.
 */
using System;

namespace ElteLix.AssetManagement.Library.Eventing
{
    public interface IPublishEvent
    {
        event EventHandler<PublishEventArgs>    PublishEvent;
    }
}
