/*
 * Implements the PIN and serial-number operations of SCardAPDUCommon for an ISO 7816-4 card by
 * building the APDUs and sending them through the ISO7816 methods. The five PIN operations all end
 * in SendPinAPDU, which chooses VERIFY, CHANGE REFERENCE DATA or RESET RETRY COUNTER by INS and
 * the user or admin PIN by P2. Inside the try blocks, both transport errors and unwanted status
 * words are thrown as SCardException and caught again, and ReturnCodeOf logs them through NLog and
 * turns them into the return code. PinStatus maps the status word of a PIN command to a code and a
 * retry count.
 */
using System;
using System.Linq;
using System.Text;
using HSWinSCard;
using NLog;

namespace OBLATIX
{
    //An ISO 7816-4 card: PINs by VERIFY, CHANGE REFERENCE DATA and RESET RETRY COUNTER, the serial number from the CPLC.
    public class SCardAPDUISO7816 : SCardAPDUCommon
    {
        //The IC serial number: bytes 12 to 15 of the CPLC data, behind its tag 9F 7F and length.
        public const byte CPLC_SERIALNUMBER_OFFSET = 3 + 12;
        public const byte CPLC_SERIALNUMBER_SZ = 4;

        /// <summary>
        /// retries is written only when the card reports tries left or a blocked PIN; otherwise it
        /// keeps the caller's value.
        /// </summary>
        public override SCardFunctionReturnCodes VerifyUserPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string pinNumber, ref int retries)
        {
            return VerifyPinReference(hndl, pioSendPci, ISO7816.APDU_VERIFY_P2_USERPIN, pinNumber, ref retries);
        }

        public override SCardFunctionReturnCodes VerifyAdminPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, ref int retries)
        {
            return VerifyPinReference(hndl, pioSendPci, ISO7816.APDU_VERIFY_P2_ADMINPIN, adminPin, ref retries);
        }

        public override SCardFunctionReturnCodes ChangeUserPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string currentPin, string newPin)
        {
            int retries = 0;
            // The data is the current PIN block followed by the new one; retries is local, so the
            // tries left after a wrong current PIN are not passed back.
            return SendPinAPDU(hndl, pioSendPci, ISO7816.APDU_CHANGEREFDATA, ISO7816.APDU_VERIFY_P2_USERPIN, ref retries, currentPin, newPin);
        }

        public override SCardFunctionReturnCodes ChangeAdminPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newAdminPin)
        {
            int retries = 0;
            return SendPinAPDU(hndl, pioSendPci, ISO7816.APDU_CHANGEREFDATA, ISO7816.APDU_VERIFY_P2_ADMINPIN, ref retries, adminPin, newAdminPin);
        }

        public override SCardFunctionReturnCodes UnblockUserPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newUserPin)
        {
            int retries = 0;
            // P2 names the user PIN being reset, while the first of the two blocks carries the
            // admin PIN and the second the new user PIN.
            return SendPinAPDU(hndl, pioSendPci, ISO7816.APDU_RESETRETRYCOUNTER, ISO7816.APDU_VERIFY_P2_USERPIN, ref retries, adminPin, newUserPin);
        }

        public override SCardFunctionReturnCodes GetSerialNumber(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, out string outSerialNumber)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            TALTABEX APDUResp = new TALTABEX();
            UInt32 statusWord = 0;
            // The serial number is set only after both checks pass, so it stays null on any
            // failure.
            outSerialNumber = null;
            try
            {
                //GET DATA of the CPLC; the card tells the exact length.
                ret = ISO7816.SendGetDataAPDU(hndl, pioSendPci, 0x80, 0x9F, 0x7F, 0, ref APDUResp, ref statusWord);
                if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GET DATA (CPLC) failed", ret);
                }
                // A transport success can still carry a refusing status word; any status word
                // other than 90 00 becomes UnknownError, with the status word kept in the logged
                // message.
                if (statusWord != 0x9000)
                {
                    throw new SCardException(String.Format("GET DATA (CPLC) failed - SW = 0x{0:X4}", statusWord), SCardFunctionReturnCodes.UnknownError);
                }
                // BitConverter gives "A1-B2-C3-D4" for the bytes A1 B2 C3 D4 and removing the
                // dashes leaves "A1B2C3D4", eight hex digits for the four bytes.
                outSerialNumber = BitConverter.ToString(APDUResp.buf, CPLC_SERIALNUMBER_OFFSET, CPLC_SERIALNUMBER_SZ).Replace("-", "");
            }
            catch (Exception ex)
            {
                ret = ReturnCodeOf(ex);
            }

            return ret;
        }

        //VERIFY of the PIN; with no PIN, the tries left.
        private SCardFunctionReturnCodes VerifyPinReference(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, byte reference, string pinNumber, ref int retries)
        {
            // A null PIN and an empty PIN both take the path without data, which only asks for the
            // tries left.
            return string.IsNullOrEmpty(pinNumber) ?
                SendPinAPDU(hndl, pioSendPci, ISO7816.APDU_VERIFY, reference, ref retries) :
                SendPinAPDU(hndl, pioSendPci, ISO7816.APDU_VERIFY, reference, ref retries, pinNumber);
        }

        //VERIFY, CHANGE REFERENCE DATA or RESET RETRY COUNTER with the PIN blocks of the given PINs (for VERIFY, none asks for the tries left).
        private SCardFunctionReturnCodes SendPinAPDU(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, byte ins, byte reference, ref int retries, params string[] pins)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            TALTABEX APDUResp = new TALTABEX();
            UInt32 statusWord = 0;
            try
            {
                // With no PINs, data is null rather than an empty array, and that null marks the
                // ask-only VERIFY in the check below; with PINs, the blocks are joined in argument
                // order, so two PINs give 2 × APDU_PINBLOCK_SZ bytes.
                byte[] data = pins.Length == 0 ? null : pins.SelectMany(PinBlock).ToArray();
                UInt16 len = (UInt16)(data?.Length ?? 0);
                // CLA 00, P1 00 and an expected length of 0 are used because these commands answer
                // with a status word only.
                ret = ins == ISO7816.APDU_VERIFY ?
                    ISO7816.SendVerifyAPDU(hndl, pioSendPci, 0x00, 0x00, reference, len, data, 0, ref APDUResp, ref statusWord) :
                    ISO7816.SendAPDU(hndl, pioSendPci, 0x00, ins, 0x00, reference, len, data, 0, ref APDUResp, ref statusWord);
                if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(String.Format("APDU 0x{0:X2} failed", ins), ret);
                }
                // PinStatus updates retries before any failure is thrown, so the caller sees the
                // card's count even when the method returns an error.
                ret = PinStatus(statusWord, ref retries);
                //With no PIN, 63 Cx is the answer to the question, not a wrong PIN.
                if (data == null && ret == SCardFunctionReturnCodes.SCARD_W_WRONG_CHV)
                {
                    ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                }
                if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // The throw hands the failure to ReturnCodeOf, which logs it and returns the
                    // code carried here, for example SCARD_W_CHV_BLOCKED for 69 83.
                    throw new SCardException(String.Format("APDU 0x{0:X2} failed - SW = 0x{1:X4}", ins, statusWord), ret);
                }
            }
            catch (Exception ex)
            {
                ret = ReturnCodeOf(ex);
            }

            return ret;
        }

        //The PIN in ASCII, padded with 0xFF to ISO7816.APDU_PINBLOCK_SZ bytes.
        private static byte[] PinBlock(string pin)
        {
            byte[] block = Enumerable.Repeat((byte)0xFF, ISO7816.APDU_PINBLOCK_SZ).ToArray();
            // ASCII text gives one byte per character, so "1234" fills the first four bytes and
            // 0xFF the rest; a PIN longer than APDU_PINBLOCK_SZ makes Array.Copy throw, which
            // SendPinAPDU's catch reports as SCARD_F_INTERNAL_ERROR.
            Array.Copy(Encoding.ASCII.GetBytes(pin), block, pin.Length);
            return block;
        }

        //90 00: success; 63 Cx: wrong PIN, x tries left; 69 83: blocked.
        private static SCardFunctionReturnCodes PinStatus(UInt32 statusWord, ref int retries)
        {
            if (statusWord == 0x9000)
            {
                return SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            }
            // The mask keeps the high twelve bits: 63 C2 masks to 63 C0 and leaves retries = 2,
            // while 63 00, with no count, falls through to UnknownError.
            if ((statusWord & 0xFFF0) == 0x63C0)
            {
                retries = (int)(statusWord & 0x0F);
                return SCardFunctionReturnCodes.SCARD_W_WRONG_CHV;
            }
            if (statusWord == 0x6983)
            {
                retries = 0;
                return SCardFunctionReturnCodes.SCARD_W_CHV_BLOCKED;
            }
            // Other status words, such as 6A 88 or 67 00, give UnknownError and leave retries as
            // it was.
            return SCardFunctionReturnCodes.UnknownError;
        }

        private static SCardFunctionReturnCodes ReturnCodeOf(Exception ex)
        {
            SCardFunctionReturnCodes ret;
            string msg = string.Empty;
            // The type check is exact, so an exception of a class derived from SCardException gets
            // SCARD_F_INTERNAL_ERROR instead of its own code.
            if (ex.GetType() == typeof(SCardException))
            {
                msg = "WinSCard Exception occurred: " + ex.Message;
                ret = ((SCardException)ex).returnCode;
            }
            else
            {
                msg = "Exception occurred: " + ex.Message;
                ret = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
            }
            LogManager.GetCurrentClassLogger()?.Error(msg);
            return ret;
        }
    }
}
