using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace HSWinSCard
{
    //PC/SC return codes (pcsclite.h); the second names are the ones the ISO7816 calls use.
    public enum SCardFunctionReturnCodes : uint
    {
        SCARD_S_SUCCESS = 0x00000000,
        SCARD_F_INTERNAL_ERROR = 0x80100001,
        SCARD_E_INVALID_PARAMETER = 0x80100004,
        SCARD_E_NO_MEMORY = 0x80100006,
        SCARD_E_UNKNOWN_READER = 0x80100009,
        SCARD_E_NO_SMARTCARD = 0x8010000C,
        SCARD_F_UNKNOWN_ERROR = 0x80100014,
        SCARD_W_UNSUPPORTED_CARD = 0x80100065,
        SCARD_W_WRONG_CHV = 0x8010006B,
        SCARD_W_CHV_BLOCKED = 0x8010006C,
        Success = SCARD_S_SUCCESS,
        InvalidParameter = SCARD_E_INVALID_PARAMETER,
        NoMemory = SCARD_E_NO_MEMORY,
        General = SCARD_F_INTERNAL_ERROR,
        UnknownError = SCARD_F_UNKNOWN_ERROR,
        //The library's own codes: the card's status word, and an answer that is no FCP/FMD/FCI template.
        ISO7816_SW_SECSTATUSNOTSAT = 0x00006982,
        SC_ERROR_ILLEGAL_FCI_RETURNED = 0x0000FC01
    }

    public class SCardException : Exception
    {
        public SCardFunctionReturnCodes returnCode;

        public SCardException(string message, SCardFunctionReturnCodes code) : base(message)
        {
            returnCode = code;
        }
    }

    //pcsclite's SCARD_IO_REQUEST: two C unsigned longs.
    [StructLayout(LayoutKind.Sequential)]
    public class SCARD_IO_REQUEST
    {
        public UIntPtr dwProtocol;
        public UIntPtr cbPciLength;
    }

    //Tag byte of a BER-TLV entry (ISO7816.FCP_TAG_* names those of the FCP).
    public enum TLVTAG : byte
    {
    }

    [Flags]
    public enum TlvEntryDefs
    {
    }

    public class TLVENTRY
    {
        public TlvEntryDefs mask;
        public TLVTAG tag;
        public byte len;
        public byte[] value;
    }

    //A decoded FCP/FCI/FMD template: its tag, the raw template and its TLV entries.
    public class DECFCITYPE
    {
        public byte type;
        public byte[] rawBuf = new byte[0xFF];
        public List<TLVENTRY> TLVEntries = new List<TLVENTRY>();
    }
}
