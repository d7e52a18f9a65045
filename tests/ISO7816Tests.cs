/*
 * Runs xUnit tests of the ISO7816 send, decode and status methods against the card of the
 * StandInCard fixture, which every test shares; each card test does its work inside
 * StandInCard.Run with a card handle and a protocol header. The expected answers follow that
 * card's content: EF 0101 holds the 300 bytes of card.Data with the FCP EfFcp, the user PIN starts
 * with three tries, and the CPLC carries the serial number A1 B2 C3 D4. APDUResp and statusWord
 * are overwritten by each call, so every assert checks the call just before it. The last two tests
 * need no card: they pass invalid arguments or an unknown reader name.
 */
using System;
using System.IO;
using System.Linq;
using HSWinSCard;
using OBLATIX;
using Xunit;

namespace HSHostSmartCardLib.Tests
{
    //Each ISO7816 call through PC/SC on the stand-in card; the card resets when a connection ends.
    public class ISO7816Tests : IClassFixture<StandInCard>
    {
        private const SCardFunctionReturnCodes Success = SCardFunctionReturnCodes.Success;
        /// <summary>
        /// The 13 bytes are 62 0B, a template of 11 bytes, holding 82 01 01, 83 02 01 01 for file
        /// 0101, and 80 02 01 2C, a size of 300; the 13 is the 0D in the 61 0D and in the GET
        /// RESPONSE length below.
        /// </summary>
        private static readonly byte[] EfFcp = { 0x62, 0x0B, 0x82, 0x01, 0x01, 0x83, 0x02, 0x01, 0x01, 0x80, 0x02, 0x01, 0x2C };
        private readonly StandInCard card;
        /// <summary>
        /// xUnit builds a new instance for each test, so these fields start fresh in every test.
        /// </summary>
        private TALTABEX APDUResp = new TALTABEX();
        private UInt32 statusWord = 0;

        public ISO7816Tests(StandInCard card)
        {
            this.card = card;
        }

        private byte[] Answer()
        {
            // Only the first bufSz bytes of buf belong to the answer.
            return APDUResp.buf.Take(APDUResp.bufSz).ToArray();
        }

        private void Select(IntPtr hCard, SCARD_IO_REQUEST proto, byte[] fid, byte p2, UInt16 expected)
        {
            // P1 00 with a 2-byte file id; P2 00 asks for the FCP and P2 0C for none, and expected
            // is the Le. Only the transport result is asserted, so callers check statusWord
            // themselves.
            Assert.Equal(Success, ISO7816.SendSelectFileAPDU(hCard, proto, 0x00, 0x00, p2, 2, fid, expected, ref APDUResp, ref statusWord));
        }

        private void VerifyUserPin(IntPtr hCard, SCARD_IO_REQUEST proto)
        {
            // P2 81 selects the user PIN; READ BINARY needs this first, since without it the card
            // answers 69 82.
            Assert.Equal(Success, ISO7816.SendVerifyAPDU(hCard, proto, 0x00, 0x00, 0x81, 8, StandInCard.UserPinBlock, 0, ref APDUResp, ref statusWord));
            Assert.Equal(0x9000u, statusWord);
        }

        [Fact]
        public void SendAPDU_SendsCases1To4ShortAndExtended()
        {
            StandInCard.Run((hCard, proto) =>
            {
                //Case 1: VERIFY with no data gives the tries left.
                Assert.Equal(Success, ISO7816.SendAPDU(hCard, proto, 0x00, 0x20, 0x00, 0x81, 0, null, 0, ref APDUResp, ref statusWord));
                // 63 C3 means that none of the three tries has been used.
                Assert.Equal(0x63C3u, statusWord);
                //Case 3 (sent with Le 00): VERIFY with the PIN block.
                Assert.Equal(Success, ISO7816.SendAPDU(hCard, proto, 0x00, 0x20, 0x00, 0x81, 8, StandInCard.UserPinBlock, 0, ref APDUResp, ref statusWord));
                Assert.Equal(0x9000u, statusWord);
                //Case 4, short and extended Le: SELECT EF 0101 gives its FCP.
                foreach (UInt16 expected in new UInt16[] { 0xFF, 0x100 })
                {
                    Assert.Equal(Success, ISO7816.SendAPDU(hCard, proto, 0x00, 0xA4, 0x00, 0x00, 2, ISO7816.APDU_GLBLPLTFM_EF, expected, ref APDUResp, ref statusWord));
                    Assert.Equal(0x9000u, statusWord);
                    Assert.Equal(EfFcp, Answer());
                }
                //Case 2, short and extended Le: READ BINARY.
                foreach (UInt16 expected in new UInt16[] { 0x10, 300 })
                {
                    Assert.Equal(Success, ISO7816.SendAPDU(hCard, proto, 0x00, 0xB0, 0x00, 0x00, 0, null, expected, ref APDUResp, ref statusWord));
                    Assert.Equal(0x9000u, statusWord);
                    Assert.Equal(card.Data.Take(expected), Answer());
                }
                //Data over 255 bytes: the Le, short or none, goes out extended with the Lc; the card parses it and finds no such file.
                foreach (UInt16 expected in new UInt16[] { 0xFF, 0 })
                {
                    Assert.Equal(Success, ISO7816.SendAPDU(hCard, proto, 0x00, 0xA4, 0x00, 0x00, 300, card.Data, expected, ref APDUResp, ref statusWord));
                    Assert.Equal(0x6A82u, statusWord);
                }
            });
        }

        [Fact]
        public void SendGetDataAPDU_ResendsWithTheExactLength()
        {
            StandInCard.Run((hCard, proto) =>
            {
                // An expected length of 0 is not the CPLC's 45 bytes, which makes the card answer
                // 6C 2D first; 0x2D is 3 header bytes plus 42 data bytes.
                Assert.Equal(Success, ISO7816.SendGetDataAPDU(hCard, proto, 0x80, 0x9F, 0x7F, 0, ref APDUResp, ref statusWord));
                Assert.Equal(0x9000u, statusWord);
                Assert.Equal(0x2D, APDUResp.bufSz);
                Assert.Equal(new byte[] { 0x9F, 0x7F, 0x2A }, Answer().Take(3));
                // 3 + 12 is the offset used by CPLC_SERIALNUMBER_OFFSET.
                Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, Answer().Skip(3 + 12).Take(4));
            });
        }

        [Fact]
        public void SendSelectFileAPDU_GetsTheFcpOrFileNotFound()
        {
            StandInCard.Run((hCard, proto) =>
            {
                //An extended Le goes with an extended Lc.
                Select(hCard, proto, ISO7816.APDU_GLBLPLTFM_EF, 0x00, 0x100);
                Assert.Equal(0x9000u, statusWord);
                Assert.Equal(EfFcp, Answer());
                // File 02 02 is not one of the card's files, so the card answers 6A 82.
                Select(hCard, proto, new byte[] { 0x02, 0x02 }, 0x00, 0xFF);
                Assert.Equal(0x6A82u, statusWord);
                // The 300 bytes of card.Data are used as the file id only to send more than 255
                // bytes of data; they name no file.
                Assert.Equal(Success, ISO7816.SendSelectFileAPDU(hCard, proto, 0x00, 0x00, 0x00, 300, card.Data, 0xFF, ref APDUResp, ref statusWord));
                Assert.Equal(0x6A82u, statusWord);
            });
        }

        [Fact]
        public void SendSelectFileAPDUEx_GetsTheResponseAndDecodesTheFcp()
        {
            StandInCard.Run((hCard, proto) =>
            {
                var FCIType = new DECFCITYPE();
                // P1 P2 00 00 and no expected length: the FCP arrives by GET RESPONSE, and its
                // entries are decoded in the order 82, 83, 80, the last one holding the size 01
                // 2C.
                Assert.Equal(Success, ISO7816.SendSelectFileAPDUEx(hCard, ref proto, 0x00, 0x00, 0x00, 2, ISO7816.APDU_GLBLPLTFM_EF, ref APDUResp, FCIType));
                Assert.Equal(0x90, APDUResp.sw1);
                Assert.Equal(ISO7816.FCI_FCP_TMPL, FCIType.type);
                Assert.Equal(new byte[] { 0x82, 0x83, 0x80 }, FCIType.TLVEntries.Select(e => (byte)e.tag));
                Assert.Equal(new byte[] { 0x01, 0x2C }, FCIType.TLVEntries[2].value);
                //A file the card does not hold is no success.
                Assert.Equal(SCardFunctionReturnCodes.UnknownError, ISO7816.SendSelectFileAPDUEx(hCard, ref proto, 0x00, 0x00, 0x00, 2, new byte[] { 0x02, 0x02 }, ref APDUResp, new DECFCITYPE()));
            });
        }

        [Fact]
        public void SendGetResponseAPDU_GetsTheWaitingBytesOnce()
        {
            StandInCard.Run((hCard, proto) =>
            {
                // Without an Le the card keeps the FCP back and answers 61 0D, 13 bytes waiting.
                Select(hCard, proto, ISO7816.APDU_GLBLPLTFM_EF, 0x00, 0);
                Assert.Equal(0x610Du, statusWord);
                Assert.Equal(Success, ISO7816.SendGetResponseAPDU(hCard, proto, 0x00, 0x0D, ref APDUResp, ref statusWord));
                Assert.Equal(0x9000u, statusWord);
                Assert.Equal(EfFcp, Answer());
                // The first GET RESPONSE took the waiting bytes, so the second finds none and gets
                // 69 85.
                Assert.Equal(Success, ISO7816.SendGetResponseAPDU(hCard, proto, 0x00, 0x0D, ref APDUResp, ref statusWord));
                Assert.Equal(0x6985u, statusWord);
            });
        }

        [Fact]
        public void SendReadBinaryAPDU_ReadsInOneCommandAndAtAnOffset()
        {
            StandInCard.Run((hCard, proto) =>
            {
                // P2 0C selects the EF without returning the FCP.
                Select(hCard, proto, ISO7816.APDU_GLBLPLTFM_EF, 0x0C, 0);
                VerifyUserPin(hCard, proto);
                //The whole file in one command, with an extended Le.
                Assert.Equal(Success, ISO7816.SendReadBinaryAPDU(hCard, proto, 0x00, 0x00, 0x00, 300, ref APDUResp, ref statusWord));
                Assert.Equal(0x9000u, statusWord);
                Assert.Equal(card.Data, Answer());
                //Past the end: what is left, with 62 82.
                Assert.Equal(Success, ISO7816.SendReadBinaryAPDU(hCard, proto, 0x00, 0x01, 0x20, 0x40, ref APDUResp, ref statusWord));
                Assert.Equal(0x6282u, statusWord);
                Assert.Equal(card.Data.Skip(0x120), Answer());
            });
        }

        [Fact]
        public void SendReadBinaryAPDUToFile_WritesTheFileOnceThePinIsVerified()
        {
            // GetTempFileName creates an empty file, which the reads below overwrite.
            string outputFile = Path.GetTempFileName();
            StandInCard.Run((hCard, proto) =>
            {
                Select(hCard, proto, ISO7816.APDU_GLBLPLTFM_EF, 0x0C, 0);
                // Before the PIN is verified the card answers 69 82, and the library's code for it
                // carries the same value.
                Assert.Equal(SCardFunctionReturnCodes.ISO7816_SW_SECSTATUSNOTSAT, ISO7816.SendReadBinaryAPDUToFile(hCard, proto, 0x00, 0x00, 0x00, 300, outputFile));
                // For a length of 100 the same unverified read is expected to give UnknownError
                // and not the status-word code.
                Assert.Equal(SCardFunctionReturnCodes.UnknownError, ISO7816.SendReadBinaryAPDUToFile(hCard, proto, 0x00, 0x00, 0x00, 100, outputFile));
                VerifyUserPin(hCard, proto);
                Assert.Equal(Success, ISO7816.SendReadBinaryAPDUToFile(hCard, proto, 0x00, 0x00, 0x00, 300, outputFile));
                Assert.Equal(card.Data, File.ReadAllBytes(outputFile));
                Assert.Equal(Success, ISO7816.SendReadBinaryAPDUToFile(hCard, proto, 0x00, 0x00, 0x00, 100, outputFile));
                // After the 300-byte read, reading 100 bytes leaves exactly 100 bytes in the file,
                // so each call is expected to replace the file and not write over the start of it.
                Assert.Equal(card.Data.Take(100), File.ReadAllBytes(outputFile));
            });
            File.Delete(outputFile);
        }

        [Fact]
        public void SendReadBinaryAPDUToMemory_ReturnsTheFileOnceThePinIsVerified()
        {
            StandInCard.Run((hCard, proto) =>
            {
                Select(hCard, proto, ISO7816.APDU_GLBLPLTFM_EF, 0x0C, 0);
                Assert.Equal(SCardFunctionReturnCodes.ISO7816_SW_SECSTATUSNOTSAT, ISO7816.SendReadBinaryAPDUToMemory(hCard, proto, 0x00, 0x00, 0x00, 300, out byte[] outData, out UInt32 outDataSz));
                // As with the file variant, a length of 100 before verification is expected to
                // give UnknownError.
                Assert.Equal(SCardFunctionReturnCodes.UnknownError, ISO7816.SendReadBinaryAPDUToMemory(hCard, proto, 0x00, 0x00, 0x00, 100, out outData, out outDataSz));
                VerifyUserPin(hCard, proto);
                Assert.Equal(Success, ISO7816.SendReadBinaryAPDUToMemory(hCard, proto, 0x00, 0x00, 0x00, 300, out outData, out outDataSz));
                Assert.Equal(300u, outDataSz);
                Assert.Equal(card.Data, outData);
                Assert.Equal(Success, ISO7816.SendReadBinaryAPDUToMemory(hCard, proto, 0x00, 0x00, 0x00, 100, out outData, out outDataSz));
                Assert.Equal(card.Data.Take(100), outData);
            });
        }

        [Fact]
        public void SendVerifyAPDU_CountsWrongPinsAndOpensTheCard()
        {
            StandInCard.Run((hCard, proto) =>
            {
                // Any block unlike StandInCard.UserPinBlock will do here; the answer 63 C2 shows
                // one try used of three.
                byte[] wrongPin = { 0x39, 0x39, 0x39, 0x39, 0xFF, 0xFF, 0xFF, 0xFF };
                Assert.Equal(Success, ISO7816.SendVerifyAPDU(hCard, proto, 0x00, 0x00, 0x81, 8, wrongPin, 0, ref APDUResp, ref statusWord));
                Assert.Equal(0x63C2u, statusWord);
                VerifyUserPin(hCard, proto);
                // VERIFY without data after a correct PIN is expected to give 90 00, the verified
                // state, instead of a count of tries.
                Assert.Equal(Success, ISO7816.SendVerifyAPDU(hCard, proto, 0x00, 0x00, 0x81, 0, null, 0, ref APDUResp, ref statusWord));
                Assert.Equal(0x9000u, statusWord);
            });
        }

        [Fact]
        public void ProcessAPDUResponseAndGetResponseStatus_SplitARawAnswer()
        {
            StandInCard.Run((hCard, proto) =>
            {
                foreach (var (fid, fcpLength, ok) in new[] { (ISO7816.APDU_GLBLPLTFM_EF, 13, true), (new byte[] { 0x02, 0x02 }, 0, false) })
                {
                    // A short case 4 SELECT built by hand: CLA INS P1 P2, Lc 02, the two file id
                    // bytes and Le FF.
                    byte[] command = { 0x00, 0xA4, 0x00, 0x00, 0x02, fid[0], fid[1], 0xFF };
                    // 258 bytes hold the largest short answer, 256 data bytes plus SW1 SW2.
                    byte[] raw = new byte[258];
                    UInt32 rawLen = (UInt32)raw.Length;
                    Assert.Equal(Success, WinSCard.SCardTransmit(hCard, proto, command, (UInt32)command.Length, null, raw, ref rawLen));
                    // success starts as the opposite of the expected outcome, so the assert shows
                    // that GetResponseStatus wrote it.
                    bool success = !ok;
                    // rawLen is 15 (13 FCP bytes plus the status word) or 2, so the byte cast
                    // loses nothing.
                    Assert.Equal(Success, ISO7816.GetResponseStatus(raw, (byte)rawLen, ref success));
                    Assert.Equal(ok, success);
                    // The raw answer is split into the data in buf and bufSz (13 or 0) and its
                    // last two bytes in sw1 and sw2.
                    Assert.Equal(Success, ISO7816.ProcessAPDUResponse(0xA4, raw, rawLen, ref APDUResp));
                    Assert.Equal(fcpLength, APDUResp.bufSz);
                    Assert.Equal(ok ? 0x9000 : 0x6A82, APDUResp.sw1 * 256 + APDUResp.sw2);
                }
            });
        }

        [Fact]
        public void DecodeAPDURespToString_PrintsHexAndADump()
        {
            StandInCard.Run((hCard, proto) =>
            {
                Select(hCard, proto, ISO7816.APDU_GLBLPLTFM_EF, 0x00, 0xFF);
                Assert.Equal(Success, ISO7816.DecodeAPDURespToString(ref APDUResp, out string decoded));
                Assert.Contains("Instruction: 0xA4\n", decoded);
                Assert.Contains("Buffer Length: 13\n", decoded);
                // This is the line layout of DumpHexWithAscii: offset 0000, 13 hex bytes, three
                // blanks for each of the 3 missing bytes, then the ASCII column, where only 0x62
                // and 0x2C lie in 0x20 to 0x7E and the others print as '.'.
                Assert.Contains("0000  62 0B 82 01 01 83 02 01 01 80 02 01 2C           b...........,\n", decoded);
                Assert.EndsWith("SW1: 0x90\nSW2: 0x00\n", decoded);
            });
        }

        [Fact]
        public void DecodeFCIType_DecodesADirectoryFcp()
        {
            StandInCard.Run((hCard, proto) =>
            {
                // A DF's FCP has only two entries, the descriptor with FDES_FT_DF and the file id,
                // which is expected to equal the id just sent.
                Select(hCard, proto, ISO7816.APDU_GLBLPLTFM_DF, 0x00, 0xFF);
                var FCIType = new DECFCITYPE();
                // DecodeFCIType works on any buffer and length, here the FCP that the SELECT left
                // in APDUResp.
                Assert.Equal(Success, ISO7816.DecodeFCIType(APDUResp.buf, APDUResp.bufSz, FCIType));
                Assert.Equal(2, FCIType.TLVEntries.Count);
                Assert.Equal(ISO7816.FCP_TAG_FDBNUM, (byte)FCIType.TLVEntries[0].tag);
                Assert.Equal(new byte[] { ISO7816.FDES_FT_DF }, FCIType.TLVEntries[0].value);
                Assert.Equal(ISO7816.APDU_GLBLPLTFM_DF, FCIType.TLVEntries[1].value);
            });
        }

        [Fact]
        public void InvalidArguments_ComeBackAsInvalidParameter()
        {
            // A header with zero fields: these calls are expected to reject their arguments before
            // any card is reached.
            var proto = new SCARD_IO_REQUEST();
            TALTABEX noResp = null;
            Assert.Equal(SCardFunctionReturnCodes.InvalidParameter, ISO7816.SendAPDU(IntPtr.Zero, proto, 0x00, 0xB0, 0x00, 0x00, 0, null, 1, ref APDUResp, ref statusWord));
            Assert.Equal(SCardFunctionReturnCodes.InvalidParameter, ISO7816.SendReadBinaryAPDU((IntPtr)1, null, 0x00, 0x00, 0x00, 1, ref APDUResp, ref statusWord));
            Assert.Equal(SCardFunctionReturnCodes.InvalidParameter, ISO7816.SendGetDataAPDU((IntPtr)1, proto, 0x80, 0x9F, 0x7F, 0, ref noResp, ref statusWord));
            // A file name of a single blank is expected to be refused as well.
            Assert.Equal(SCardFunctionReturnCodes.InvalidParameter, ISO7816.SendReadBinaryAPDUToFile((IntPtr)1, proto, 0x00, 0x00, 0x00, 1, " "));
            Assert.Equal(SCardFunctionReturnCodes.InvalidParameter, ISO7816.DecodeAPDURespToString(ref noResp, out string decoded));
            Assert.Equal(SCardFunctionReturnCodes.InvalidParameter, ISO7816.DecodeFCIType(null, 2, new DECFCITYPE()));
            bool success = true;
            // A one-byte answer cannot hold SW1 and SW2; success is expected to be forced to false
            // as well as the call failing.
            Assert.Equal(SCardFunctionReturnCodes.InvalidParameter, ISO7816.GetResponseStatus(new byte[] { 0x90 }, 1, ref success));
            Assert.False(success);
        }

        [Fact]
        public void UnknownReader_ComesBackAsThePcscCode()
        {
            // The processor never runs, because the reader is unknown and SCardConnect's code
            // comes back unchanged through ToReturnCode.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER, WinSCard.InitWinSCardConnectionAndRunRequestProcessor("No Such Reader 00 00", (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => SCardFunctionReturnCodes.SCARD_S_SUCCESS, null));
        }
    }
}
