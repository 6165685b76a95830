// Stand-in for the Windows kernel, read through a local kernel debugging session: fills the wait
// state of a running process (objects, user handles, owned objects, thread ids, wait blocks) from the
// description's kernel part, in chained blocks of 63 entries.
using System;
using System.Xml.Linq;

using static TargetDescription;

namespace UnmanagedInspector
{
    internal sealed class KernelDebugSession : NativeSession
    {
        /// <summary>
        /// Throws InvalidOperationException when the wait state can't be had.
        /// </summary>
        unsafe internal void GetWaitSnapshot(Int32 processId, WaitSnapshot* snapshot)
        {
            // Nothing is read from the kernel. Every value comes from the description's kernel
            // element and the root's kProcess attribute, the process id is only checked to be
            // running, and a missing kernel element gives an empty snapshot.
            XElement root = Load();
            XElement kernel = Part(root, "kernel");
            RequireRunning(processId);

            snapshot->_processId = processId;
            snapshot->_kProcess = Number(root, "kProcess");

            snapshot->_objects._first = (ObjectEntry*)Allocate((BlockChain.BlockSize + 1) * sizeof(ObjectEntry));
            BlockChain objects = new BlockChain(this, (byte*)snapshot->_objects._first, sizeof(ObjectEntry), 0, &snapshot->_objects._occupiedEntries);
            foreach (XElement o in kernel.Elements("object"))
            {
                ObjectEntry* entry = (ObjectEntry*)objects.Next();
                string name = Text(o, "name");
                entry->_address = Number(o, "address");
                entry->_type = (Int16)Number(o, "type");
                entry->_size = (Int16)Number(o, "size");
                entry->_signalState = (Int32)Number(o, "signalState");
                for (Int32 i = 0; i < name.Length && i < ObjectEntry.NameLength - 1; i++)
                {
                    entry->_name[i] = name[i];
                }
            }

            BlockChain handles = new BlockChain(this, snapshot->_handleUserSpace._block, sizeof(HandleEntry), 8, &snapshot->_handleUserSpace._occupiedEntries);
            foreach (XElement h in kernel.Elements("handle"))
            {
                HandleEntry* entry = (HandleEntry*)handles.Next();
                entry->_handle = (Int32)Number(h, "handle");
                entry->_object = Number(h, "object");
            }

            BlockChain owned = new BlockChain(this, snapshot->_ownedObjects._block, sizeof(OwnedEntry), 0, &snapshot->_ownedObjects._occupiedEntries);
            foreach (XElement o in kernel.Elements("owned"))
            {
                OwnedEntry* entry = (OwnedEntry*)owned.Next();
                entry->_sync = Number(o, "object");
                entry->_thread = Number(o, "thread");
            }

            BlockChain threads = new BlockChain(this, snapshot->_handleThread._block, sizeof(HandleEntry), 8, &snapshot->_handleThread._occupiedEntries);
            foreach (XElement t in kernel.Elements("thread"))
            {
                HandleEntry* entry = (HandleEntry*)threads.Next();
                entry->_object = Number(t, "address");
                entry->_handle = (Int32)Number(t, "id");
            }

            BlockChain waitBlocks = new BlockChain(this, snapshot->_wbb._block, sizeof(WaitBlockEntry), 0, &snapshot->_wbb._occupiedEntries);
            foreach (XElement w in kernel.Elements("waitBlock"))
            {
                WaitBlockEntry* entry = (WaitBlockEntry*)waitBlocks.Next();
                entry->_waitBlockAddress = Number(w, "address");
                entry->_objectAddress = Number(w, "objectAddress");
                entry->_threadAddress = Number(w, "threadAddress");
                entry->_waitKey = (Int16)Number(w, "waitKey");
                entry->_waitType = (Int32)Member<WaitType>(w, "waitType");
            }
        }
    }
}
