/*
 * Calls PC/SC Lite by P/Invoke to run a caller's work on one card connection.
 * InitWinSCardConnectionAndRunRequestProcessor establishes a system-scope context, connects shared
 * with T=0 or T=1 allowed, builds the protocol header from the protocol that was chosen and hands
 * both handles to the RequestProcessor. Nested finally blocks then disconnect the card and release
 * the context, so each handle that was opened is closed even when the processor throws.
 * SCardTransmit is the public way to send a raw APDU. Native return values come back pointer-sized
 * and are narrowed to SCardFunctionReturnCodes by ToReturnCode.
 */
using System;
using System.Runtime.InteropServices;

namespace HSWinSCard
{
    /// <summary>
    /// The handles go by ref, and the wrapper later disconnects and releases its own variables that
    /// were passed, so a handle the processor writes back is the one that gets closed.
    /// </summary>
    public delegate SCardFunctionReturnCodes RequestProcessor(ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args);

    //PC/SC through PC/SC Lite, where DWORD and LONG are C unsigned long and long.
    public static class WinSCard
    {
        private const string PCSC_LIB = "libpcsclite.so.1";
        private const uint SCARD_SCOPE_SYSTEM = 2;
        private const uint SCARD_SHARE_SHARED = 2;
        private const uint SCARD_PROTOCOL_T0 = 1;
        /// <summary>
        /// T0 | T1 lets the reader choose either protocol; the one chosen comes back as
        /// activeProtocol and goes into the header passed to the processor.
        /// </summary>
        private const uint SCARD_PROTOCOL_T1 = 2;
        private const uint SCARD_RESET_CARD = 1;

        [DllImport(PCSC_LIB)]
        private static extern IntPtr SCardEstablishContext(UIntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(PCSC_LIB)]
        private static extern IntPtr SCardReleaseContext(IntPtr hContext);

        [DllImport(PCSC_LIB)]
        private static extern IntPtr SCardConnect(IntPtr hContext, string szReader, UIntPtr dwShareMode, UIntPtr dwPreferredProtocols, out IntPtr phCard, out UIntPtr pdwActiveProtocol);

        [DllImport(PCSC_LIB)]
        private static extern IntPtr SCardDisconnect(IntPtr hCard, UIntPtr dwDisposition);

        /// <summary>
        /// The EntryPoint alias frees the name for the public wrapper below; SCARD_IO_REQUEST is a
        /// class, so it is marshalled as a pointer to its fields and a null argument passes a null
        /// pointer.
        /// </summary>
        [DllImport(PCSC_LIB, EntryPoint = "SCardTransmit")]
        private static extern IntPtr SCardTransmitNative(IntPtr hCard, SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, UIntPtr cbSendLength, SCARD_IO_REQUEST pioRecvPci, byte[] pbRecvBuffer, ref UIntPtr pcbRecvLength);

        private static SCardFunctionReturnCodes ToReturnCode(IntPtr rv)
        {
            // The value goes through long before uint so that it works for both widths: on 64-bit
            // the native 0x80100009 arrives as a positive 64-bit value, on 32-bit as a negative
            // int, and both narrow to 0x80100009, SCARD_E_UNKNOWN_READER.
            return (SCardFunctionReturnCodes)(uint)(long)rv;
        }

        public static SCardFunctionReturnCodes SCardTransmit(IntPtr hCard, SCARD_IO_REQUEST pioSendPci, byte[] sendBuffer, UInt32 sendLength,
                                                             SCARD_IO_REQUEST pioRecvPci, byte[] recvBuffer, ref UInt32 recvLength)
        {
            // On entry recvLength is the capacity of recvBuffer and on return the count received;
            // it travels through a UIntPtr local because the native length is an unsigned long,
            // not a 32-bit value.
            UIntPtr recvLen = (UIntPtr)recvLength;
            var ret = ToReturnCode(SCardTransmitNative(hCard, pioSendPci, sendBuffer, (UIntPtr)sendLength, pioRecvPci, recvBuffer, ref recvLen));
            recvLength = (UInt32)recvLen;
            return ret;
        }

        //Connects to the named reader, runs the processor on the card and disconnects (resetting the card), whatever the processor returns.
        public static SCardFunctionReturnCodes InitWinSCardConnectionAndRunRequestProcessor(string readerName, RequestProcessor processor, object args)
        {
            var ret = ToReturnCode(SCardEstablishContext((UIntPtr)SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out IntPtr hContext));
            if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                return ret;
            }
            try
            {
                ret = ToReturnCode(SCardConnect(hContext, readerName, (UIntPtr)SCARD_SHARE_SHARED, (UIntPtr)(SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1), out IntPtr hCard, out UIntPtr activeProtocol));
                if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    return ret;
                }
                try
                {
                    // cbPciLength is the size of the two-field header: 16 bytes when UIntPtr is 8
                    // bytes wide.
                    var proto = new SCARD_IO_REQUEST { dwProtocol = activeProtocol, cbPciLength = (UIntPtr)Marshal.SizeOf<SCARD_IO_REQUEST>() };
                    return processor(ref hContext, ref hCard, proto, args);
                }
                finally
                {
                    // Disconnect and release results are ignored, so the code returned is always
                    // that of the processor or of the step that failed first.
                    SCardDisconnect(hCard, (UIntPtr)SCARD_RESET_CARD);
                }
            }
            finally
            {
                SCardReleaseContext(hContext);
            }
        }
    }
}
