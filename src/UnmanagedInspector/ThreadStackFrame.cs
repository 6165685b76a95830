/*
 * Records one stack frame: its function and source location, its offsets, its parameter and
 * reserved values, its number and whether it is virtual. The constructor checks both arrays before
 * storing anything and keeps its own copies, so the caller may reuse its arrays afterwards; every
 * field is readonly and exposed through a getter.
 */
using System;

namespace UnmanagedInspector
{
    public class ThreadStackFrame
    {

        internal readonly string r_functionName;
        internal readonly string r_fileName;
        internal readonly int r_lineNumber;
        internal readonly long r_instructionOffset;
        internal readonly long r_frameOffset;
        internal readonly long r_stackOffset;
        internal readonly long r_returnOffset;
        internal readonly long r_functTableEntry;
        internal readonly int r_frameNumber;
        internal readonly bool r_isVirtual;
        internal readonly long[] r_params;
        internal readonly long[] r_reserved;


        public ThreadStackFrame(string functionName, string fileName, int lineNumber, long instructionOffset,
                long frameOffset, long stackOffset, long returnOffset, long functTableEntry, long[] @params, long[] reserved,
                int frameNumber, bool isVirtual)
        {
            int i;

            // The null checks come first, so a null array raises ArgumentNullException rather than
            // a NullReferenceException from the Length checks below.
            if (@params == null)
            {
                throw new ArgumentNullException("params");
            }
            if (reserved == null)
            {
                throw new ArgumentNullException("reserved");
            }
            // Four and six are minimums only; longer arrays are accepted and copied whole.
            if (@params.Length < 4)
            {
                throw new ArgumentException("params must be at least 4");
            }
            if (reserved.Length < 6)
            {
                throw new ArgumentException("reserved must be at least 6");
            }
            r_functionName = functionName;
            r_fileName = fileName;
            r_lineNumber = lineNumber;
            r_instructionOffset = instructionOffset;
            r_frameOffset = frameOffset;
            r_stackOffset = stackOffset;
            r_returnOffset = returnOffset;
            r_functTableEntry = functTableEntry;
            r_frameNumber = frameNumber;
            r_isVirtual = isVirtual;
            // Copies element by element, so later writes to the caller's arrays do not reach this
            // frame.
            r_params = new long[@params.Length];
            r_reserved = new long[reserved.Length];
            for (i = 0; i < @params.Length; i++)
            {
                r_params[i] = @params[i];
            }
            for (i = 0; i < reserved.Length; i++)
            {
                r_reserved[i] = reserved[i];
            }
        }

        public string FunctionName
        {
            get
            {
                return r_functionName;
            }
        }

        public string FileName
        {
            get
            {
                return r_fileName;
            }
        }

        public int Line
        {
            get
            {
                return r_lineNumber;
            }
        }


        public long InstructionOffset
        {
            get
            {
                return r_instructionOffset;
            }
        }


        public long FrameOffset
        {
            get
            {
                return r_frameOffset;
            }
        }


        public long StackOffset
        {
            get
            {
                return r_stackOffset;
            }
        }

        public long ReturnOffset
        {
            get
            {
                return r_returnOffset;
            }
        }


        public long FunctTableEntry
        {
            get
            {
                return r_functTableEntry;
            }
        }

        /// <summary>
        /// Stored as given; nothing here ties it to the frame's position in ThreadStack's list.
        /// </summary>
        public int FrameNumber
        {
            get
            {
                return r_frameNumber;
            }
        }


        public bool IsVirtual
        {
            get
            {
                return r_isVirtual;
            }
        }


        /// <summary>
        /// Returns the frame's own array, so writes through this property change the stored values
        /// even though the field is readonly.
        /// </summary>
        public Int64[] Params
        {
            get
            {
                return r_params;
            }
        }


        /// <summary>
        /// Like Params, this returns the stored array itself, which any caller can write to.
        /// </summary>
        public Int64[] Reserved
        {
            get
            {
                return r_reserved;
            }
        }
    }
}
