/*
 * P/Invoke declarations for wintun.dll, after its published C API: the adapter and session calls
 * VpnService makes and the logger it registers.
 */
using System;
using System.Runtime.InteropServices;

namespace EZLink.Native
{
    /// <summary>
    /// The values 0, 1 and 2 are the level that arrives as an int in the logger callback.
    /// </summary>
    public enum WINTUN_LOGGER_LEVEL
    {
        WINTUN_LOG_INFO,
        WINTUN_LOG_WARN,
        WINTUN_LOG_ERR
    }

    public static class Wintun
    {
        private const string Dll = "wintun.dll";

        /// <summary>
        /// This is a single pointer. The create and open calls give a zero Value on failure, and
        /// SetLastError lets Marshal.GetLastWin32Error tell why.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINTUN_ADAPTER_HANDLE
        {
            public IntPtr Value;
        }

        /// <summary>
        /// Native code keeps this function pointer, so the delegate passed in must stay referenced
        /// for as long as the logger is set.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void WINTUN_LOGGER_CALLBACK(int level, ulong timestamp, [MarshalAs(UnmanagedType.LPWStr)] string message);

        [DllImport(Dll)]
        public static extern void WintunSetLogger(WINTUN_LOGGER_CALLBACK newLogger);

        [DllImport(Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern WINTUN_ADAPTER_HANDLE WintunOpenAdapter(string name);

        [DllImport(Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern WINTUN_ADAPTER_HANDLE WintunCreateAdapter(string name, string tunnelType, ref Guid requestedGuid);

        [DllImport(Dll)]
        public static extern void WintunCloseAdapter(WINTUN_ADAPTER_HANDLE adapter);

        /// <summary>
        /// capacity is the ring size in bytes; wintun accepts only a power of two within its own
        /// minimum and maximum.
        /// </summary>
        [DllImport(Dll, SetLastError = true)]
        public static extern IntPtr WintunStartSession(WINTUN_ADAPTER_HANDLE adapter, uint capacity);

        [DllImport(Dll)]
        public static extern void WintunEndSession(IntPtr session);

        [DllImport(Dll)]
        public static extern IntPtr WintunGetReadWaitEvent(IntPtr session);

        /// <summary>
        /// This returns zero when no packet is waiting; the caller then waits on the handle from
        /// WintunGetReadWaitEvent. Every packet received must be given back with
        /// WintunReleaseReceivePacket.
        /// </summary>
        [DllImport(Dll, SetLastError = true)]
        public static extern IntPtr WintunReceivePacket(IntPtr session, out uint packetSize);

        [DllImport(Dll)]
        public static extern void WintunReleaseReceivePacket(IntPtr session, IntPtr packet);

        /// <summary>
        /// The buffer returned is filled by the caller and handed over by WintunSendPacket.
        /// </summary>
        [DllImport(Dll, SetLastError = true)]
        public static extern IntPtr WintunAllocateSendPacket(IntPtr session, uint packetSize);

        [DllImport(Dll)]
        public static extern void WintunSendPacket(IntPtr session, IntPtr packet);
    }
}
