/*
 * Declares an empty placeholder class and an exception type that carries only a message.
 */
using System;

using UnmanagedInspector;

namespace ClrInspector
{
    public class InspectorPlaceholder
    {
        public InspectorPlaceholder()
        {
        }
    }

    public class ExpiredException : Exception
    {
        public ExpiredException(string message) : base(message)
        {
        }
    }
}
