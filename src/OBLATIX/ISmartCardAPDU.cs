/*
 * Declares the PIN operations a smart-card backend offers, and the option values that pick which
 * PIN a combined call acts on. Each verify, change and unblock operation comes in two overloads.
 * One takes a reader name. The other takes an already open card handle plus the protocol control
 * information to send with. Every call reports its outcome as a SCardFunctionReturnCodes value,
 * and the verify calls also hand back a retry count.
 */
using NLog.Fluent;
using System;

namespace OBLATIX
{
    /// <summary>
    /// Values are bit flags combined with |. Each CHANGEPIN member shares its value with the
    /// matching VALIDATEPIN member, so HasFlag cannot tell them apart.
    /// </summary>
    public enum APDUPIN
    {
        NONE = 0x0,
        VALIDATEPIN_RETRYCOUNT = 0x1,
        VALIDATEPIN_USER = 0x2,
        CHANGEPIN_USER = 0x2,
        VALIDATEPIN_ADMIN = 0x4,
        CHANGEPIN_ADMIN = 0x4,
        VALIDATEPIN_DONTLOADAPPLET = 0x8,
        /// <summary>
        /// Equals 0xF, the union of all four distinct bits; SCardAPDUCommon.VerifyPin rejects any
        /// larger value.
        /// </summary>
        VALIDATEPIN_MAX = VALIDATEPIN_RETRYCOUNT | VALIDATEPIN_USER | VALIDATEPIN_ADMIN | VALIDATEPIN_DONTLOADAPPLET
    }

    public interface ISmartCardAPDU
    {
        HSWinSCard.SCardFunctionReturnCodes VerifyPin(string readerName, APDUPIN options, string pinNumber, ref int retries);
        HSWinSCard.SCardFunctionReturnCodes VerifyUserPin(string readerName, string pinNumber, ref int retries);
        HSWinSCard.SCardFunctionReturnCodes VerifyAdminPin(string readerName, string adminPin, ref int retries);

        HSWinSCard.SCardFunctionReturnCodes ChangePin(string readerName, APDUPIN options, string currentPin, string newPin);
        HSWinSCard.SCardFunctionReturnCodes ChangeUserPin(string readerName, string currentPin, string newPin);
        HSWinSCard.SCardFunctionReturnCodes ChangeAdminPin(string readerName, string adminPin, string newAdminPin);

        HSWinSCard.SCardFunctionReturnCodes UnblockUserPin(string readerName, string adminPin, string newUserPin);

        HSWinSCard.SCardFunctionReturnCodes VerifyPin(IntPtr hndl, HSWinSCard.SCARD_IO_REQUEST pioSendPci, APDUPIN options, string pinNumber, ref int retries);
        HSWinSCard.SCardFunctionReturnCodes VerifyUserPin(IntPtr hndl, HSWinSCard.SCARD_IO_REQUEST pioSendPci, string pinNumber, ref int retries);
        HSWinSCard.SCardFunctionReturnCodes VerifyAdminPin(IntPtr hndl, HSWinSCard.SCARD_IO_REQUEST pioSendPci, string adminPin, ref int retries);

        HSWinSCard.SCardFunctionReturnCodes ChangePin(IntPtr hndl, HSWinSCard.SCARD_IO_REQUEST pioSendPci, APDUPIN options, string currentPin, string newPin);
        HSWinSCard.SCardFunctionReturnCodes ChangeUserPin(IntPtr hndl, HSWinSCard.SCARD_IO_REQUEST pioSendPci, string currentPin, string newPin);
        HSWinSCard.SCardFunctionReturnCodes ChangeAdminPin(IntPtr hndl, HSWinSCard.SCARD_IO_REQUEST pioSendPci, string adminPin, string newAdminPin);

        HSWinSCard.SCardFunctionReturnCodes UnblockUserPin(IntPtr hndl, HSWinSCard.SCARD_IO_REQUEST pioSendPci, string adminPin, string newUserPin);

        /// <summary>
        /// Unlike the PIN calls, this has only the handle overload here; the reader-name form is
        /// added by SCardAPDUCommon.
        /// </summary>
        HSWinSCard.SCardFunctionReturnCodes GetSerialNumber(IntPtr hndl, HSWinSCard.SCARD_IO_REQUEST pioSendPci, out string outPinNumber);
    }
}
