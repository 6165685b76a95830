// Stand-in for the CLR data access component (mscordacwks.dll: CLRDataCreateInstance and the process
// interface it returns). It finds the runtime's module in the live target through the module's own
// data target, then serves the managed threads, their frames and the sync blocks that the
// description's clr part lists.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using static TargetDescription;

namespace ClrInspector {
    internal sealed class ClrDataProcess {
        internal readonly List<SyncBlock> r_syncBlocks;
        internal readonly List<ClrThreadData> r_threads;

        private ClrDataProcess(XElement clr) {
            r_syncBlocks = new List<SyncBlock>();
            r_threads = new List<ClrThreadData>();
            foreach (XElement s in clr.Elements("syncBlock")) {
                r_syncBlocks.Add(new SyncBlock((UInt64)Number(s, "object"), Flag(s, "free"), (UInt64)Number(s, "address"),
                                               (UInt64)Number(s, "reserved"), (UInt32)Number(s, "monitorheld"),
                                               (UInt32)Number(s, "recursion"), (UInt64)Number(s, "holdingThread"),
                                               (UInt32)Number(s, "additionalThreadCount"), (UInt64)Number(s, "appdomainAddress"),
                                               (UInt32)Number(s, "syncblockCount"), (UInt64)Number(s, "osThreadId"),
                                               (UInt64)Number(s, "clrThreadId"), Text(s, "objectName")));
            }
            foreach (XElement t in clr.Elements("thread")) {
                r_threads.Add(new ClrThreadData(t));
            }
        }

        /// <summary>
        /// Fails with the data target's HRESULT when the description's module is not loaded in the
        /// target.
        /// </summary>
        unsafe internal static Int32 CLRDataCreateInstance(ICLRDataTarget* target, out ClrDataProcess process) {
            // Unlike the real CLRDataCreateInstance, this takes no interface id to ask for, so it
            // can only yield this one process type.
            XElement root = Load();
            UInt64 baseAddress;
            Int32 hr;
            process = null;
            fixed (char* module = Text(root, "module")) {
                hr = Module1.GetModuleBaseAddress((LiveCLRDataTarget*)target, module, &baseAddress);
            }
            if (hr >= 0) {
                process = new ClrDataProcess(Part(root, "clr"));
            }
            return hr;
        }

        /// <summary>
        /// Unlike COM's IUnknown::Release, which lowers a reference count, returns it and frees the
        /// object only at zero, this stub keeps no count and returns nothing; it only empties both
        /// lists, and the object stays usable.
        /// </summary>
        internal void Release() {
            r_syncBlocks.Clear();
            r_threads.Clear();
        }
    }

    /// <summary>
    /// One managed thread with its frames, top first.
    /// </summary>
    internal sealed class ClrThreadData {
        internal readonly UInt32 r_corThreadId;
        internal readonly UInt32 r_osThreadId;
        internal readonly UInt64 r_domainId;
        internal readonly string r_domainName;
        internal readonly List<ThreadStackFrame> r_frames;

        internal ClrThreadData(XElement t) {
            r_corThreadId = (UInt32)Number(t, "corThreadId");
            r_osThreadId = (UInt32)Number(t, "osThreadId");
            r_domainId = (UInt64)Number(t, "domainId");
            r_domainName = Text(t, "domainName");
            r_frames = new List<ThreadStackFrame>();
            foreach (XElement f in t.Elements("frame")) {
                r_frames.Add(new ThreadStackFrame((UInt32)Number(f, "esp"), (UInt32)Number(f, "eip"),
                                                  (UInt64)Number(f, "address"), (UInt64)Number(f, "waitingOn"),
                                                  Flag(f, "inMonitorEnter"), Flag(f, "managed"),
                                                  (Int32)Number(f, "argCount"), (Int32)Number(f, "localsCount"),
                                                  Text(f, "frameName"), Text(f, "methodName"),
                                                  Text(f, "waitingOnName"), Text(f, "fileName"),
                                                  (UInt32)Number(f, "line"), Text(f, "moduleFileName"),
                                                  Member<ThreadStackFrameStatus>(f, "status"),
                                                  (UInt64)Number(f, "stackHeaderOffset")));
            }
        }
    }
}
