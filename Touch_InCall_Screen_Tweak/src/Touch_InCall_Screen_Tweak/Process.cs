/*
 * Lists running processes through a ToolHelp snapshot and builds Process objects from it. It uses
 * that list to find, end or bring to the front a program by its file name, or to name a process by
 * its id. GetProcesses and GetProcessName both open a snapshot and hand one byte buffer, sized and
 * stamped by PROCESSENTRY32.ToByteArray, to Process32First and then Process32Next. Each filled
 * buffer is parsed into a PROCESSENTRY32 before the next call overwrites it. Kill, GetProcessID
 * and ActivateProcess rescan the whole list on every call. Run starts a program and blocks until
 * it exits.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Touch_InCall_Screen_Tweak
{
    /// <summary>
    /// Represents a running process in WindowsCE
    /// </summary>
    public class Process
    {
        /// <summary>
        /// These four fields are set only by the private constructor from snapshot data; a Process
        /// made with the public constructor keeps default values, so ProcessName and ToString
        /// return null and processId is zero.
        /// </summary>
        private string processName;
        private IntPtr processId;
        private int threadCount;
        private int baseAddress;

        #region Subsclasses
        /// <summary>
        /// CreateProcess writes the new process and thread handles and ids into this object; Run
        /// reads back only the two handles, to wait on the process and then close both.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ProcessInfo
        {
            public IntPtr ProcessHandle;
            public int ProcessId;
            public IntPtr ThreadHandle;
            public int ThreadId;
        }

        /// <summary>
        /// Mirrors one snapshot entry laid out as a flat byte array: the constants give each
        /// field's byte offset, and the byte-array constructor reads every field back out of a
        /// buffer that the snapshot calls filled.
        /// </summary>
        private class PROCESSENTRY32
        {
            // byte offset values to each of the members
            private const int SizeOffset = 0;
            private const int UsageOffset = SizeOffset + 4;
            private const int ProcessIDOffset = UsageOffset + 4;
            private const int DefaultHeapIDOffset = ProcessIDOffset + 4;
            private const int ModuleIDOffset = DefaultHeapIDOffset + 4;
            private const int ThreadsOffset = ModuleIDOffset + 4;
            private const int ParentProcessIDOffset = ThreadsOffset + 4;
            private const int PriClassBaseOffset = ParentProcessIDOffset + 4;
            private const int dwFlagsOffset = PriClassBaseOffset + 4;
            private const int ExeFileOffset = dwFlagsOffset + 4;
            /// <summary>
            /// Each earlier offset is the previous one plus 4 bytes, so ExeFileOffset is 36; the
            /// path takes MAX_PATH two-byte characters, 520 bytes, which puts MemoryBaseOffset at
            /// 556, AccessKeyOffset at 560 and Size at 564.
            /// </summary>
            private const int MemoryBaseOffset = ExeFileOffset + (MAX_PATH * 2);
            private const int AccessKeyOffset = MemoryBaseOffset + 4;

            /// <summary>
            /// Total buffer length of 564 bytes; ToByteArray allocates exactly this many and writes
            /// the value into the first field.
            /// </summary>
            private const int Size = AccessKeyOffset + 4;
            private const int MAX_PATH = 260;

            public uint dwSize;            // Don't fill this it is filled by the top32 call
            public uint cntUsage;          //no longer used, always 0
            public uint th32ProcessID;     // process ID
            public uint th32DefaultHeapID; //no longer supported, always 0 
            public uint th32ModuleID;      // module ID
            public uint cntThreads;        // number of execution threads the process has
            public uint th32ParentProcessID; // Parent process ID
            public long pcPriClassBase;     // Base priority of process threads
            public uint dwFlags;           // reserved; do not use
            public string szExeFile;       // Path
            public uint th32MemoryBase;     // Virtual Base Memory address of process
            public uint th32AccessKey;      // for tool help use only

            public PROCESSENTRY32()
            {
            }

            /// <summary>
            /// Every numeric field is read as a 4-byte unsigned value in the machine's byte order
            /// at its offset, and the path is read as UTF-16 text.
            /// </summary>
            public PROCESSENTRY32(byte[] aData)
            {
                dwSize = GetUInt(aData, SizeOffset);
                cntUsage = GetUInt(aData, UsageOffset);
                th32ProcessID = GetUInt(aData, ProcessIDOffset);
                th32DefaultHeapID = GetUInt(aData, DefaultHeapIDOffset);
                th32ModuleID = GetUInt(aData, ModuleIDOffset);
                cntThreads = GetUInt(aData, ThreadsOffset);
                th32ParentProcessID = GetUInt(aData, ParentProcessIDOffset);
                pcPriClassBase = GetUInt(aData, PriClassBaseOffset);
                dwFlags = GetUInt(aData, dwFlagsOffset);
                // Decodes the whole 520-byte path field from ExeFileOffset as UTF-16, so the string
                // keeps any NUL padding that follows the name, which Name trims off.
                szExeFile = GetString(aData, ExeFileOffset, MAX_PATH * 2);
                th32MemoryBase = GetUInt(aData, MemoryBaseOffset);
                th32AccessKey = GetUInt(aData, AccessKeyOffset);
            }

            private static uint GetUInt(byte[] aData, int Offset)
            {
                return BitConverter.ToUInt32(aData, Offset);
            }

            private static void SetUInt(byte[] aData, int Offset, int Value)
            {
                byte[] b = BitConverter.GetBytes(Value);
                Buffer.BlockCopy(b, 0, aData, Offset, b.Length);
            }

            private static ushort GetUShort(byte[] aData, int Offset)
            {
                return (BitConverter.ToUInt16(aData, Offset));
            }

            private static void SetUShort(byte[] aData, int Offset, int Value)
            {
                byte[] b = BitConverter.GetBytes((short)Value);
                Buffer.BlockCopy(b, 0, aData, Offset, b.Length);
            }

            private static string GetString(byte[] aData, int Offset, int Length)
            {
                return System.Text.Encoding.Unicode.GetString(aData, Offset, Length);
            }

            private static void SetString(byte[] aData, int Offset, string Value)
            {
                byte[] b = System.Text.Encoding.ASCII.GetBytes(Value);
                Buffer.BlockCopy(b, 0, aData, Offset, b.Length);
            }

            /// <summary>
            /// Returns a zeroed 564-byte buffer with only the size field set; no other field of
            /// this instance is copied, so an empty PROCESSENTRY32 is enough to build it.
            /// </summary>
            public byte[] ToByteArray()
            {
                byte[] b = new byte[Process.PROCESSENTRY32.Size];
                SetUInt(b, SizeOffset, Process.PROCESSENTRY32.Size);
                return b;
            }

            /// <summary>
            /// Returns the name of the executable
            /// </summary>
            public string Name
            {
                get
                {
                    // Keeps only the text before the first NUL: for "app.exe" followed by NULs
                    // this yields "app.exe".
                    return szExeFile.Substring(0, szExeFile.IndexOf('\0'));
                }
            }

            /// <summary>
            /// Returns the id of the process.
            /// </summary>
            public ulong PID
            {
                get
                {
                    return th32ProcessID;
                }
            }

            /// <summary>
            /// Returns the base address of the process.
            /// </summary>
            public ulong BaseAddress
            {
                get
                {
                    return th32MemoryBase;
                }
            }

            /// <summary>
            /// Returns the total thread count of the process.
            /// </summary>
            public ulong ThreadCount
            {
                get
                {
                    return cntThreads;
                }
            }

        }
        #endregion

        #region CoreDLL

        [DllImport("coredll.dll", EntryPoint = "CreateProcess", SetLastError = true)]
        private static extern Boolean CreateProcess(String imageName, String cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            Boolean boolInheritHandles, Int32 dwCreationFlags, IntPtr lpEnvironment, IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi);

        [DllImport("coredll.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        private static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);
        #endregion

        #region TOOLHELP
        private const int TH32CS_SNAPNOHEAPS = 0x40000000;
        private const int TH32CS_SNAPPROCESS = 0x00000002;
        private const int PROCESS_TERMINATE = 0x0001;
        private const int INVALID_HANDLE_VALUE = -1;

        [DllImport("toolhelp.dll")]
        public static extern IntPtr CreateToolhelp32Snapshot(UInt32 flags, UInt32 processid);

        [DllImport("toolhelp.dll")]
        public static extern int CloseToolhelp32Snapshot(IntPtr handle);

        [DllImport("toolhelp.dll")]
        public static extern int Process32First(IntPtr handle, byte[] pe);

        [DllImport("toolhelp.dll")]
        public static extern int Process32Next(IntPtr handle, byte[] pe);
        #endregion

        #region PlatformAPI
        [DllImport("coredll.dll")]
        private static extern IntPtr OpenProcess(Int32 flags, Boolean fInherit, Int32 PID);

        [DllImport("coredll.dll")]
        private static extern Boolean TerminateProcess(IntPtr hProcess, UInt32 ExitCode);

        [DllImport("coredll.dll")]
        private static extern Boolean CloseHandle(IntPtr handle);

        #endregion

        /// <summary>
        /// Constructs a new instance of the process.
        /// </summary>
        public Process()
        {
        }

        /// <summary>
        /// Called only from GetProcesses, which narrows the snapshot's unsigned values to int and
        /// IntPtr first.
        /// </summary>
        private Process(IntPtr processId, string processName, int threadCount, int baseAddress)
        {
            this.processId = processId;
            this.processName = processName;
            this.threadCount = threadCount;
            this.baseAddress = baseAddress;
        }

        /// <summary>
        /// Returns the name of the process.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return processName;
        }

        #region Properties
        /// <summary>
        /// Returns the base address of the process.
        /// </summary>
        public int BaseAddress
        {
            get
            {
                return baseAddress;
            }
        }

        /// <summary>
        /// Returns the total thread count of the process.
        /// </summary>
        public int ThreadCount
        {
            get
            {
                return threadCount;
            }
        }

        /// <summary>
        /// Returns the process id.
        /// </summary>
        public IntPtr ProcessId
        {
            get
            {
                return processId;
            }
        }

        /// <summary>
        /// Retruns the process name.
        /// </summary>
        public string ProcessName
        {
            get
            {
                return processName;
            }
        }
        #endregion

        /// <summary>
        /// Kills the process.
        /// </summary>
        public void Kill()
        {
            // Opens the stored id with terminate access only, ends the process with exit code 0,
            // then closes the handle it opened; a handle equal to INVALID_HANDLE_VALUE skips both
            // steps.
            IntPtr ptr = OpenProcess(PROCESS_TERMINATE, false, processId.ToInt32());

            if (ptr != (IntPtr)INVALID_HANDLE_VALUE)
            {
                TerminateProcess(ptr, 0);
                CloseHandle(ptr);
            }
        }

        /// <summary>
        /// Kills the local process with the friendly specified name.
        /// </summary>
        /// <param name="processName"></param>
        public static void Kill(string processName)
        {
            // Takes a fresh snapshot and compares names ignoring case against the full executable
            // name as the snapshot reports it; it stops at the first match, so when several
            // processes share a name only the first one listed is ended.
            Process[] processes = GetProcesses();

            foreach (Process process in processes)
            {
                if (process.ProcessName.ToLower() == processName.ToLower())
                {
                    process.Kill();
                    break;
                }
            }
        }

        /// <summary>
        /// Finds a process with the specified friendly name.
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static IntPtr GetProcessID(string processName)
        {
            // Uses the same case-insensitive match as Kill and returns the first matching id, or
            // IntPtr.Zero when nothing matches, which ActivateProcess treats as not found.
            Process[] processes = GetProcesses();

            foreach (Process process in processes)
            {
                if (process.ProcessName.ToLower() == processName.ToLower())
                {
                    return process.ProcessId;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Returns an array of all the running processes.
        /// </summary>
        /// <returns></returns>
        public static Process[] GetProcesses()
        {
            ArrayList prTable = new ArrayList();
            IntPtr handle;

            // The two flag constants share no bits, so adding them equals OR-ing them; the handle
            // is cast to int and accepted only when positive, so zero or -1 leads to the exception
            // at the end.
            if ((int)(handle = CreateToolhelp32Snapshot(TH32CS_SNAPNOHEAPS + TH32CS_SNAPPROCESS, 0)) > 0)
            {
                try
                {
                    PROCESSENTRY32 process;
                    PROCESSENTRY32 pe32;
                    Byte[] buff;
                    Int32 ret;

                    pe32 = new PROCESSENTRY32();
                    // One buffer serves the whole walk; each Process32Next call overwrites it, so
                    // every entry is parsed into a new PROCESSENTRY32 before the next one is
                    // requested.
                    buff = pe32.ToByteArray();

                    // The walk ends as soon as either call returns anything other than 1, which
                    // includes the point where no entries remain.
                    for (ret = Process32First(handle, buff); ret == 1; ret = Process32Next(handle, buff))
                    {
                        process = new PROCESSENTRY32(buff);
                        // The ulong values are cast down to int, and the id is wrapped in an
                        // IntPtr, the form the rest of the code uses for process ids.
                        Process kludge = new Process(new IntPtr((int)process.PID), process.Name,
                            (int)process.ThreadCount, (int)process.BaseAddress);
                        prTable.Add(kludge);
                    }
                }
                catch (Exception ex)
                {
                    // Any error during the walk closes the snapshot and is rethrown as a plain
                    // Exception that carries only the original message.
                    CloseToolhelp32Snapshot(handle);
                    throw new Exception("Exception: " + ex.Message);
                }

                CloseToolhelp32Snapshot(handle);

                // Yields a typed array in snapshot order.
                return (Process[])prTable.ToArray(typeof(Process));
            }
            else
            {
                throw new Exception("Unable to get processes!");
            }
        }

        /// <summary>
        /// Activates the process.
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static bool ActivateProcess(string processName)
        {
            // Control goes from name to id through GetProcessID, from id to window through
            // WindowHelper.GetWindowForProcess, then to SetForegroundWindow; the result is false
            // when no process matches, when no titled top-level window belongs to it, or when
            // activation fails.
            IntPtr id = GetProcessID(processName);

            if (id != IntPtr.Zero)
            {
                IntPtr handle = WindowHelper.GetWindowForProcess(id);

                if (handle != IntPtr.Zero)
                {
                    return WindowHelper.ActivateWindow(handle);
                }
            }

            return false;

        }

        /// <summary>
        /// Returns a process name for a process id.
        /// </summary>
        /// <param name="pId"></param>
        /// <returns></returns>
        public static string GetProcessName(int pId)
        {
            // Yields "" when the snapshot holds no such id, and "default" when the snapshot cannot
            // be opened or the walk throws, so callers can tell a missing id from a failure.
            string val = "";
            IntPtr handle = CreateToolhelp32Snapshot(TH32CS_SNAPNOHEAPS + TH32CS_SNAPPROCESS, 0);

            if ((int)handle > 0)
            {
                try
                {
                    PROCESSENTRY32 process;
                    PROCESSENTRY32 pe32;
                    Byte[] buff;
                    Int32 ret;

                    pe32 = new PROCESSENTRY32();
                    buff = pe32.ToByteArray();

                    for (ret = Process32First(handle, buff); ret == 1; ret = Process32Next(handle, buff))
                    {
                        process = new PROCESSENTRY32(buff);
                        // Compares after casting the snapshot's unsigned id to int, to match the
                        // int parameter.
                        if ((int)process.PID == pId)
                        {
                            // Lower-cases the name and removes every ".exe" in it, so "App.EXE"
                            // becomes "app".
                            val = process.Name.ToLower().Replace(".exe", "");
                            break;
                        }
                    }
                }
                catch
                {
                    // The snapshot is closed on this path as well before returning.
                    CloseToolhelp32Snapshot(handle);
                    return "default";
                }

                CloseToolhelp32Snapshot(handle);

                return val;
            }
            else
            {
                return "default";
            }
        }

        /// <summary>
        /// Runs an executeable file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool Run(string fileName)
        {
            bool retVal = false;

            ProcessInfo pi = new ProcessInfo();

            byte[] temp = new byte[128];

            // Starts fileName with an empty command line and default settings, passing a zeroed
            // 128-byte buffer as startup information. The wait casts -1 to UInt32, giving
            // 0xFFFFFFFF, so there is no timeout and the calling thread blocks for as long as the
            // started program runs. The result is true only when CreateProcess succeeds.
            if (CreateProcess(fileName,		// filename
                "",								// arguments
                IntPtr.Zero,					// process security attributes
                IntPtr.Zero,					// thread security attributes
                false,							// Inherit
                0,								// creationg flags
                IntPtr.Zero,					// new environment
                IntPtr.Zero,					// current director
                temp, pi))						// lpStartupInfo
            {
                // Wait for it to close...
                WaitForSingleObject(pi.ProcessHandle, unchecked((UInt32)(-1)));

                // Done...
                retVal = true;
            }

            // Both handles are closed whether or not CreateProcess succeeded; on failure they
            // still hold the zero values of the new ProcessInfo.
            CloseHandle(pi.ProcessHandle);
            CloseHandle(pi.ThreadHandle);

            return retVal;
        }
    }
}
