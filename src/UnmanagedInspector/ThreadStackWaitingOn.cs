/*
 * Enumerations for a thread's wait state, the kind of object it waits on, and whether a wait needs
 * all of its objects or any one.
 */
using System.Collections.Generic;

namespace UnmanagedInspector
{
    public enum ThreadStackWaitingOn
    {
        NotWaiting = 0,
        WaitingForSingleObject = 1,
        WaitingForMultipleObjects = 2,
        WaitingForCriticalSection = 3,
        WaitingForSendMessage = 4,
    }

    public enum WaitObjectType
    {
        NotificationEvent = 0,
        SynchronizationEvent = 1,
        Mutant = 2,
        Process = 3,
        Queue = 4,
        Seamphore = 5,
        Thread = 6,
        NotUsed = 7,
        NotificationTimer = 8,
        SynchronizationTimer = 9,
    }

    /// <summary>
    /// Implicitly numbered: WaitAll is 0 and WaitAny is 1.
    /// </summary>
    public enum WaitType
    {
        WaitAll,
        WaitAny
    }
}
