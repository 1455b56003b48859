/*
 * Contract for receiving named events with an untyped argument.
 */
using System;

namespace NUtility
{
    public interface IEventNotification
    {
        void Notify(string eventName, Object eventArg);
    }
}
