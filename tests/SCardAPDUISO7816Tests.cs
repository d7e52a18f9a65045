/*
 * Tests SCardAPDUISO7816 PIN verify, change and unblock, the serial number read, and argument
 * checks against a card that StandInCard starts for each test. xUnit makes a new instance per
 * test, so the card field starts a card and Dispose removes it, and no PIN state carries between
 * tests. Each call passes only the reader name. Within a test, the ref field retries is shared by
 * every call and holds whatever the last call left in it.
 */
using System;
using HSWinSCard;
using OBLATIX;
using Xunit;

namespace HSHostSmartCardLib.Tests
{
    //ISmartCardAPDU by reader name (each call its own connection) on a fresh stand-in card per test.
    public class SCardAPDUISO7816Tests : IDisposable
    {
        private const string Reader = StandInCard.Reader;
        private const SCardFunctionReturnCodes Success = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
        private const SCardFunctionReturnCodes WrongPin = SCardFunctionReturnCodes.SCARD_W_WRONG_CHV;
        private const SCardFunctionReturnCodes Blocked = SCardFunctionReturnCodes.SCARD_W_CHV_BLOCKED;
        /// <summary>
        /// Field initializers run in order, so the card is running before smartCard is created or
        /// used.
        /// </summary>
        private readonly StandInCard card = new StandInCard();
        private readonly ISmartCardAPDU smartCard = new SCardAPDUISO7816();
        /// <summary>
        /// Starting at -1 lets a test show that a rejected call leaves the count unchanged.
        /// </summary>
        private int retries = -1;

        public void Dispose()
        {
            card.Dispose();
        }

        /// <summary>
        /// Three wrong PINs from a full count of three assert 2, 1 and then 0 tries left, which
        /// leaves the user PIN blocked.
        /// </summary>
        private void BlockUserPin()
        {
            for (int left = 2; left >= 0; left--)
            {
                Assert.Equal(WrongPin, smartCard.VerifyUserPin(Reader, "0000", ref retries));
                Assert.Equal(left, retries);
            }
        }

        [Fact]
        public void VerifyPin_CountsTriesDownThenBlocks()
        {
            Assert.Equal(Success, smartCard.VerifyUserPin(Reader, StandInCard.UserPin, ref retries));
            Assert.Equal(Success, smartCard.VerifyAdminPin(Reader, StandInCard.AdminPin, ref retries));
            // A wrong admin PIN drops the admin count to 2, while BlockUserPin still sees the user
            // count start at 3, so the two counts are kept apart.
            Assert.Equal(WrongPin, smartCard.VerifyPin(Reader, APDUPIN.VALIDATEPIN_ADMIN, "1234", ref retries));
            Assert.Equal(2, retries);
            BlockUserPin();
            // Once the count is 0, even the right PIN gives Blocked.
            Assert.Equal(Blocked, smartCard.VerifyPin(Reader, APDUPIN.VALIDATEPIN_USER, StandInCard.UserPin, ref retries));
            Assert.Equal(0, retries);
        }

        [Fact]
        public void VerifyPin_WithRetryCountAndNoPinGivesTheTriesLeft()
        {
            // RETRYCOUNT with USER and an empty PIN reads the count without trying a PIN.
            Assert.Equal(Success, smartCard.VerifyPin(Reader, APDUPIN.VALIDATEPIN_RETRYCOUNT | APDUPIN.VALIDATEPIN_USER, "", ref retries));
            Assert.Equal(3, retries);
            Assert.Equal(WrongPin, smartCard.VerifyUserPin(Reader, "0000", ref retries));
            Assert.Equal(Success, smartCard.VerifyPin(Reader, APDUPIN.VALIDATEPIN_RETRYCOUNT | APDUPIN.VALIDATEPIN_USER, "", ref retries));
            Assert.Equal(2, retries);
        }

        [Fact]
        public void ChangePin_ReplacesTheUserAndAdminPins()
        {
            Assert.Equal(Success, smartCard.ChangeUserPin(Reader, StandInCard.UserPin, "5678"));
            Assert.Equal(WrongPin, smartCard.VerifyUserPin(Reader, StandInCard.UserPin, ref retries));
            Assert.Equal(Success, smartCard.VerifyUserPin(Reader, "5678", ref retries));
            Assert.Equal(Success, smartCard.ChangePin(Reader, APDUPIN.CHANGEPIN_ADMIN, StandInCard.AdminPin, "11112222"));
            // The old admin PIN no longer works after the change above.
            Assert.Equal(WrongPin, smartCard.ChangeAdminPin(Reader, StandInCard.AdminPin, "33334444"));
            Assert.Equal(Success, smartCard.VerifyAdminPin(Reader, "11112222", ref retries));
        }

        [Fact]
        public void UnblockUserPin_SetsANewUserPinWithTheAdminPin()
        {
            BlockUserPin();
            // A wrong admin PIN does not unblock, and the user PIN stays blocked.
            Assert.Equal(WrongPin, smartCard.UnblockUserPin(Reader, "00000000", "4321"));
            Assert.Equal(Success, smartCard.UnblockUserPin(Reader, StandInCard.AdminPin, "4321"));
            Assert.Equal(Success, smartCard.VerifyUserPin(Reader, "4321", ref retries));
        }

        [Fact]
        public void GetSerialNumber_IsTheIcSerialNumberOfTheCplc()
        {
            // GetSerialNumber is on SCardAPDUCommon, hence the cast; the card was started with
            // "a1b2c3d4", and the result comes back in upper case.
            Assert.Equal(Success, ((SCardAPDUCommon)smartCard).GetSerialNumber(Reader, out string serialNumber));
            Assert.Equal("A1B2C3D4", serialNumber);
        }

        [Fact]
        public void BadOptionsAndArguments_ComeBackAsTheirCodes()
        {
            // RETRYCOUNT without USER gives UNSUPPORTED_CARD, and an undefined flag gives
            // INVALID_PARAMETER; retries stays -1 after both.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_W_UNSUPPORTED_CARD, smartCard.VerifyPin(Reader, APDUPIN.VALIDATEPIN_RETRYCOUNT, StandInCard.UserPin, ref retries));
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER, smartCard.VerifyPin(Reader, (APDUPIN)0x10, StandInCard.UserPin, ref retries));
            Assert.Equal(-1, retries);
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER, smartCard.VerifyPin(Reader, APDUPIN.VALIDATEPIN_USER, " ", ref retries));
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER, smartCard.ChangePin(Reader, APDUPIN.NONE, StandInCard.UserPin, "5678"));
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER, smartCard.VerifyPin(IntPtr.Zero, new SCARD_IO_REQUEST(), APDUPIN.VALIDATEPIN_USER, StandInCard.UserPin, ref retries));
        }
    }
}
