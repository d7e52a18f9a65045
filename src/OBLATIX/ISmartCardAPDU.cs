using NLog.Fluent;
using System;

namespace OBLATIX
{
    public enum APDUPIN
    {
        NONE = 0x0,
        VALIDATEPIN_RETRYCOUNT = 0x1,
        VALIDATEPIN_USER = 0x2,
        CHANGEPIN_USER = 0x2,
        VALIDATEPIN_ADMIN = 0x4,
        CHANGEPIN_ADMIN = 0x4,
        VALIDATEPIN_DONTLOADAPPLET = 0x8,
        VALIDATEPIN_MAX = VALIDATEPIN_RETRYCOUNT | VALIDATEPIN_USER | VALIDATEPIN_ADMIN | VALIDATEPIN_DONTLOADAPPLET
    }

    public interface ISmartCardAPDU
    {
        BravaRa.SCardFunctionReturnCodes VerifyPin(string readerName, APDUPIN options, string pinNumber, ref int retries);
        BravaRa.SCardFunctionReturnCodes VerifyUserPin(string readerName, string pinNumber, ref int retries);
        BravaRa.SCardFunctionReturnCodes VerifyAdminPin(string readerName, string adminPin, ref int retries);

        BravaRa.SCardFunctionReturnCodes ChangePin(string readerName, APDUPIN options, string currentPin, string newPin);
        BravaRa.SCardFunctionReturnCodes ChangeUserPin(string readerName, string currentPin, string newPin);
        BravaRa.SCardFunctionReturnCodes ChangeAdminPin(string readerName, string adminPin, string newAdminPin);

        BravaRa.SCardFunctionReturnCodes UnblockUserPin(string readerName, string adminPin, string newUserPin);

        BravaRa.SCardFunctionReturnCodes VerifyPin(IntPtr hndl, BravaRa.SCARD_IO_REQUEST pioSendPci, APDUPIN options, string pinNumber, ref int retries);
        BravaRa.SCardFunctionReturnCodes VerifyUserPin(IntPtr hndl, BravaRa.SCARD_IO_REQUEST pioSendPci, string pinNumber, ref int retries);
        BravaRa.SCardFunctionReturnCodes VerifyAdminPin(IntPtr hndl, BravaRa.SCARD_IO_REQUEST pioSendPci, string adminPin, ref int retries);

        BravaRa.SCardFunctionReturnCodes ChangePin(IntPtr hndl, BravaRa.SCARD_IO_REQUEST pioSendPci, APDUPIN options, string currentPin, string newPin);
        BravaRa.SCardFunctionReturnCodes ChangeUserPin(IntPtr hndl, BravaRa.SCARD_IO_REQUEST pioSendPci, string currentPin, string newPin);
        BravaRa.SCardFunctionReturnCodes ChangeAdminPin(IntPtr hndl, BravaRa.SCARD_IO_REQUEST pioSendPci, string adminPin, string newAdminPin);

        BravaRa.SCardFunctionReturnCodes UnblockUserPin(IntPtr hndl, BravaRa.SCARD_IO_REQUEST pioSendPci, string adminPin, string newUserPin);

        BravaRa.SCardFunctionReturnCodes GetSerialNumber(IntPtr hndl, BravaRa.SCARD_IO_REQUEST pioSendPci, out string outPinNumber);
    }
}
