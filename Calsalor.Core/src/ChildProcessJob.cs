/*
 * Puts child processes into one Windows job object whose limit kills all of its processes when the
 * job's last handle closes. The job is created lazily on the first Add, with the kill-on-close
 * flag set through the extended limit information. Its handle is kept in a static field and never
 * closed, so it stays open until this process ends. Failures are only logged, which leaves that
 * child running outside the job.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Calsalor.Core
{
    // =====================================================================
    // Windows iş nesnesi: içine konan alt süreçler (mpv) motor kapanınca ya
    // da çökünce Windows tarafından sonlandırılır.
    // =====================================================================
    public static class ChildProcessJob
    {
        const int ExtendedLimitInformation = 9;
        const uint KillOnJobClose = 0x2000;

        static readonly object Gate = new object();
        static IntPtr _job;

        /// <summary>
        /// These three structs mirror the native JOBOBJECT_EXTENDED_LIMIT_INFORMATION layout. Field
        /// order and sizes must stay as they are, because the struct size is passed to
        /// SetInformationJobObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimit
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct IoCounters
        {
            public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimit
        {
            public BasicLimit Basic;
            public IoCounters Io;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateJobObjectW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimit info, int length);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        public static void Add(Process process)
        {
            try
            {
                // The lock makes concurrent first calls create a single job.
                lock (Gate)
                {
                    if (_job == IntPtr.Zero)
                    {
                        IntPtr job = CreateJobObject(IntPtr.Zero, null);
                        // Only the kill-on-close flag is set, and every other limit stays zero.
                        var info = new ExtendedLimit { Basic = new BasicLimit { LimitFlags = KillOnJobClose } };
                        if (job == IntPtr.Zero || !SetInformationJobObject(job, ExtendedLimitInformation, ref info, Marshal.SizeOf(typeof(ExtendedLimit))))
                            throw new InvalidOperationException("iş nesnesi kurulamadı (" + Marshal.GetLastWin32Error() + ")");
                        _job = job;
                    }
                    // If the assignment fails, the process keeps running unbound and the error
                    // code is only logged.
                    if (!AssignProcessToJobObject(_job, process.Handle))
                        throw new InvalidOperationException("süreç iş nesnesine eklenemedi (" + Marshal.GetLastWin32Error() + ")");
                }
            }
            catch (Exception e)
            {
                Log.Warn("Alt süreç işe bağlanamadı (pid " + process.Id + "): " + e.Message);
            }
        }
    }
}
