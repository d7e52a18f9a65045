/*
 * Supplies the card-independent half of ISmartCardAPDU and leaves derived classes to implement the
 * handle-based primitives that talk to a particular card: user and admin verify, change, unblock
 * and serial-number reads. Each reader-name overload passes a callback to
 * WinSCard.InitWinSCardConnectionAndRunRequestProcessor, which supplies the card handle and
 * protocol, and the callback forwards to the matching handle overload. The combined handle-based
 * VerifyPin and ChangePin check their arguments and pick the user or admin primitive from the
 * option flags. They also turn every exception into a logged return code, so callers see failures
 * only through SCardFunctionReturnCodes.
 */
using System;
using HSWinSCard;
using NLog;

namespace OBLATIX
{
    public abstract class SCardAPDUCommon : ISmartCardAPDU
    {
        /// <summary>
        /// The combined handle-based VerifyPin and ChangePin treat any result other than
        /// SCARD_S_SUCCESS from these primitives as a failure and return that code.
        /// </summary>
        public abstract SCardFunctionReturnCodes VerifyUserPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string pinNumber, ref int retries);
        public abstract SCardFunctionReturnCodes VerifyAdminPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, ref int retries);

        public abstract SCardFunctionReturnCodes ChangeUserPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string currentPin, string newPin);
        public abstract SCardFunctionReturnCodes ChangeAdminPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newAdminPin);

        public abstract SCardFunctionReturnCodes UnblockUserPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newUserPin);
        public abstract SCardFunctionReturnCodes GetSerialNumber(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, out string outSerialNumber);

        /// <summary>
        /// Not part of ISmartCardAPDU, so it is reachable only through this class or a derived
        /// type. An out parameter cannot be used inside a lambda, so the callback writes to a local
        /// that is copied out afterwards; outSerialNo stays null if the callback never runs.
        /// </summary>
        public virtual SCardFunctionReturnCodes GetSerialNumber(string readerName, out string outSerialNo)
        {
            string tmpSerialNo = null;
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(readerName, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => {
                return GetSerialNumber(hCard, proto, out tmpSerialNo);
            }, null);
            outSerialNo = tmpSerialNo;
            return ret;
        }

        public virtual SCardFunctionReturnCodes VerifyPin(string readerName, APDUPIN options, string pinNumber, ref int retries)
        {
            // C# forbids capturing a ref parameter in a lambda, so the retry count goes through
            // this local and is copied back after the connection helper returns. The caller's
            // value is therefore always replaced, by 0 if the callback never runs.
            int tmpRetries = 0;
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(readerName, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => {
                return VerifyPin(hCard, proto, options, pinNumber, ref tmpRetries);
            }, null);
            retries = tmpRetries;
            return ret;
        }

        public virtual SCardFunctionReturnCodes VerifyUserPin(string readerName, string pinNumber, ref int retries)
        {
            // Same pattern as VerifyPin: the local carries the retry count out of the callback.
            int tmpRetries = 0;
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(readerName, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => {
                return VerifyUserPin(hCard, proto, pinNumber, ref tmpRetries);
            }, null);
            retries = tmpRetries;
            return ret;
        }

        public virtual SCardFunctionReturnCodes VerifyAdminPin(string readerName, string adminPin, ref int retries)
        {
            int tmpRetries = 0;
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(readerName, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => {
                return VerifyAdminPin(hCard, proto, adminPin, ref tmpRetries);
            }, null);
            retries = tmpRetries;
            return ret;
        }

        public virtual SCardFunctionReturnCodes ChangePin(string readerName, APDUPIN options, string currentPin, string newPin)
        {
            // There is no ref or out data here, so the callback's result, returned through the
            // connection helper, is all that comes back.
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(readerName, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => {
                return ChangePin(hCard, proto, options, currentPin, newPin);
            }, null);
            return ret;
        }

        public virtual SCardFunctionReturnCodes ChangeUserPin(string readerName, string currentPin, string newPin)
        {
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(readerName, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => {
                return ChangeUserPin(hCard, proto, currentPin, newPin);
            }, null);
            return ret;
        }

        public virtual SCardFunctionReturnCodes ChangeAdminPin(string readerName, string adminPin, string newAdminPin)
        {
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(readerName, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => {
                return ChangeAdminPin(hCard, proto, adminPin, newAdminPin);
            }, null);
            return ret;
        }

        public virtual SCardFunctionReturnCodes UnblockUserPin(string readerName, string adminPin, string newUserPin)
        {
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(readerName, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => {
                return UnblockUserPin(hCard, proto, adminPin, newUserPin);
            }, null);
            return ret;
        }

        public virtual SCardFunctionReturnCodes VerifyPin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, APDUPIN options, string pinNumber, ref int retries)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            try
            {
                //Validate input
                if (hndl == IntPtr.Zero || pioSendPci == null || (string.IsNullOrWhiteSpace(pinNumber) && (!options.HasFlag(APDUPIN.VALIDATEPIN_RETRYCOUNT))))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }
                // Set only after argument validation, so on invalid arguments the caller's retries
                // is left as passed. From here on, a failure before the primitive writes a count
                // leaves -1.
                retries = -1;
                // Compares the raw value, so 0x10 or higher fails while any mix of the four
                // defined bits up to 0xF passes.
                if (options > APDUPIN.VALIDATEPIN_MAX)
                {
                    throw new SCardException("The supplied options flags are invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                //Set vars
                if (options.HasFlag(APDUPIN.VALIDATEPIN_USER))
                {
                    ret = VerifyUserPin(hndl, pioSendPci, pinNumber, ref retries);
                    if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)   {
                        throw new SCardException("VerifyUserPin failed", ret);
                    }
                } 
                else if (options.HasFlag(APDUPIN.VALIDATEPIN_ADMIN)) {
                    ret = VerifyAdminPin(hndl, pioSendPci, pinNumber, ref retries);
                    if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)   {
                        throw new SCardException("VerifyAdminPin failed", ret);
                    }
                }
                else
                {
                    // Reached when neither the user nor the admin bit is set, for example
                    // VALIDATEPIN_RETRYCOUNT alone (0x1).
                    throw new SCardException("Invalid option", SCardFunctionReturnCodes.SCARD_W_UNSUPPORTED_CARD);
                }
            }
            catch (Exception ex)
            {
                string msg = string.Empty;
                // Exact type comparison: a subclass of SCardException takes the generic branch,
                // and its returnCode is not used.
                if (ex.GetType() == typeof(SCardException))
                {
                    msg = "WinSCard Exception occurred: " + ex.Message;
                    ret = ((SCardException)ex).returnCode;
                }
                else
                {
                    msg = "Exception occurred: " + ex.Message;
                    // Keeps a failure code already in ret; otherwise a non-card exception is
                    // reported as SCARD_F_INTERNAL_ERROR.
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        ret = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                    }
                }
                // The exception is logged and swallowed, not rethrown, so the caller gets only
                // ret.
                LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return ret;
        }

        public virtual SCardFunctionReturnCodes ChangePin(IntPtr hndl, SCARD_IO_REQUEST pioSendPci, APDUPIN options, string currentPin, string newPin)
        {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            try
            {
                //Validate input
                if (hndl == IntPtr.Zero || pioSendPci == null || 
                    string.IsNullOrWhiteSpace(currentPin) || 
                    string.IsNullOrWhiteSpace(newPin) || 
                    (options == APDUPIN.NONE))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                //Set vars
                if (options.HasFlag(APDUPIN.CHANGEPIN_USER))
                {
                    ret = ChangeUserPin(hndl, pioSendPci, currentPin, newPin);
                    if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException("Failed to change user pin number", ret);
                    }
                }
                else if (options.HasFlag(APDUPIN.CHANGEPIN_ADMIN))
                {
                    // Here currentPin is passed as the admin PIN and newPin as the new admin PIN.
                    ret = ChangeAdminPin(hndl, pioSendPci, currentPin, newPin);
                    if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException("Failed to change user pin number", ret);
                    }
                }
            }
            catch( Exception ex)
            {
                // Same mapping as in VerifyPin: a SCardException's own code, otherwise an earlier
                // failure code or SCARD_F_INTERNAL_ERROR, then a log entry instead of a rethrow.
                string msg = string.Empty;
                if (ex.GetType() == typeof(SCardException))
                {
                    msg = "WinSCard Exception occurred: " + ex.Message;
                    ret = ((SCardException)ex).returnCode;
                }
                else
                {
                    msg = "Exception occurred: " + ex.Message;
                    if (ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        ret = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                    }
                }
                LogManager.GetCurrentClassLogger()?.Error(msg);
            }

            return ret;
        }
    }
}
