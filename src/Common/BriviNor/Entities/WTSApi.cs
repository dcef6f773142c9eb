/*
 * Asks the Windows Terminal Services API for the client address of a session and turns it into a
 * string. GetSessionIP queries the session and copies the returned buffer into a
 * WTS_CLIENT_ADDRESS before freeing it. It then formats the bytes according to the address family.
 */
using System;
using System.Runtime.InteropServices;

namespace BriviNor.Entities
{
    public class WTSApi
    {
        private enum WTS_INFO_CLASS
        {
            WTSClientAddress = 14 
        }

        private enum ADDRESSFAMILY
        {
            AF_UNSPEC = 0,      // unspecified
            AF_INET = 2,        // internetwork: UDP, TCP, etc.
            AF_IPX = 6,         // IPX protocols: IPX, SPX, etc.
            AF_NETBIOS = 17,    // NetBios-style addresses
            AF_INET6 = 23
        }

        private struct WTS_CLIENT_ADDRESS
        {
            public int AddressFamily;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] Address;
        }

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        /// <summary>
        /// The default -1 selects the current session, and the zero server handle means the local
        /// server.
        /// </summary>
        public static string GetSessionIP(int sessionId = -1)
        {
            IntPtr serverHandle = IntPtr.Zero;

            IntPtr clientAddressPointer = IntPtr.Zero;

            string retval = "";

            uint ByteCount = 0;
            WTSQuerySessionInformation(serverHandle, sessionId, WTS_INFO_CLASS.WTSClientAddress, out clientAddressPointer, out ByteCount);

            WTS_CLIENT_ADDRESS clientAddress = (WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(clientAddressPointer, typeof(WTS_CLIENT_ADDRESS));
            // The struct is copied out first because the buffer belongs to the API and is invalid
            // once freed.
            WTSFreeMemory(clientAddressPointer);

            ADDRESSFAMILY af = (ADDRESSFAMILY)clientAddress.AddressFamily;

            switch (af)
            {
                case ADDRESSFAMILY.AF_INET:
                    retval = clientAddress.Address[2] + "." + clientAddress.Address[3] + "." + clientAddress.Address[4] + "." + clientAddress.Address[5];
                    break;
                case ADDRESSFAMILY.AF_INET6:
                    byte[] IPv6 = new byte[16];
                    Array.Copy(clientAddress.Address, 0, IPv6, 0, 16);
                    // IPv6 comes out as sixteen hex pairs joined by dashes, not in colon notation.
                    retval = BitConverter.ToString(IPv6);
                    break;
                // An unspecified family returns the empty string.
                case ADDRESSFAMILY.AF_UNSPEC:
                    break;
                case ADDRESSFAMILY.AF_IPX:
                case ADDRESSFAMILY.AF_NETBIOS:
                default:
                    // Other families dump all 20 bytes as dash-joined hex.
                    retval = BitConverter.ToString(clientAddress.Address);
                    break;
            }

            return retval;
        }
    }
}
