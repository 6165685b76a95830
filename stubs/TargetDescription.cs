// Shared by the stand-ins for the Windows hosts (CLR data access, kernel, debugger engine): reads the
// description of what those hosts would see inside the target, from the file that the environment
// variable CLRINSPECTOR_TARGET names, and keeps the native memory that a host session hands out.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

internal static class TargetDescription {
    internal const string Variable = "CLRINSPECTOR_TARGET";

    internal static XElement Load() {
        string path = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrEmpty(path))
            throw new InvalidOperationException(Variable + " is not set; it names the description of the target.");
        try {
            return XDocument.Load(path).Root;
        }
        catch (Exception e) when (e is System.IO.IOException || e is XmlException || e is UnauthorizedAccessException) {
            throw new InvalidOperationException(Variable + " names " + path + ", which can't be read: " + e.Message, e);
        }
    }

    /// <summary>
    /// A missing element stands for an empty one.
    /// </summary>
    internal static XElement Part(XElement parent, string name) {
        return parent.Element(name) ?? new XElement(name);
    }

    /// <summary>
    /// Decimal, possibly negative, or 0x-hexadecimal; a missing attribute is 0.
    /// </summary>
    internal static Int64 Number(XElement element, string name) {
        string text = (string)element.Attribute(name);
        if (text == null)
            return 0;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return (Int64)UInt64.Parse(text.Substring(2), System.Globalization.NumberStyles.HexNumber);
        return Int64.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string Text(XElement element, string name) {
        return (string)element.Attribute(name) ?? "";
    }

    internal static bool Flag(XElement element, string name) {
        return (bool?)element.Attribute(name) ?? false;
    }

    /// <summary>
    /// A host session can only be had on a process that is running.
    /// </summary>
    internal static void RequireRunning(Int32 processId) {
        try {
            System.Diagnostics.Process.GetProcessById(processId).Dispose();
        }
        catch (ArgumentException) {
            throw new InvalidOperationException("process " + processId + " is not running.");
        }
    }

    internal static T Member<T>(XElement element, string name) where T : struct {
        string text = (string)element.Attribute(name);
        return text == null ? default(T) : (T)Enum.Parse(typeof(T), text);
    }
}

/// <summary>
/// Native memory a host session hands out; all of it is freed when the session ends.
/// </summary>
internal class NativeSession : IDisposable {
    private readonly List<IntPtr> r_allocations = new List<IntPtr>();

    unsafe internal byte* Allocate(Int32 size) {
        IntPtr memory = Marshal.AllocHGlobal(size);
        r_allocations.Add(memory);
        byte* bytes = (byte*)memory;
        for (Int32 i = 0; i < size; i++)
            bytes[i] = 0;
        return bytes;
    }

    unsafe internal char* AllocateString(string text) {
        IntPtr memory = Marshal.StringToHGlobalUni(text);
        r_allocations.Add(memory);
        return (char*)memory;
    }

    public void Dispose() {
        foreach (IntPtr memory in r_allocations)
            Marshal.FreeHGlobal(memory);
        r_allocations.Clear();
    }
}

/// <summary>
/// Writes entries into chained blocks of 63: when a block is full, a new block of 64 entries is
/// allocated and its address stored in the block's 64th entry at the link's offset.
/// </summary>
unsafe internal class BlockChain {
    internal const Int32 BlockSize = 63;

    private readonly NativeSession r_session;
    private readonly Int32 r_entrySize;
    private readonly Int32 r_linkOffset;
    private readonly Int32* r_occupiedEntries;
    private byte* _block;
    private Int32 _used;

    internal BlockChain(NativeSession session, byte* firstBlock, Int32 entrySize, Int32 linkOffset, Int32* occupiedEntries) {
        r_session = session;
        r_entrySize = entrySize;
        r_linkOffset = linkOffset;
        r_occupiedEntries = occupiedEntries;
        _block = firstBlock;
        _used = 0;
    }

    internal byte* Next() {
        if (_used == BlockSize) {
            byte* next = r_session.Allocate((BlockSize + 1) * r_entrySize);
            *(Int64*)(_block + BlockSize * r_entrySize + r_linkOffset) = (Int64)next;
            _block = next;
            _used = 0;
        }
        byte* entry = _block + _used * r_entrySize;
        _used++;
        *r_occupiedEntries = *r_occupiedEntries + 1;
        return entry;
    }
}
