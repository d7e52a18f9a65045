// The library's example: prints the card's serial number, verifies the user PIN,
// selects EF 0101 and reads the whole file into the output file.
using System;
using HSWinSCard;
using OBLATIX;

namespace HSHostSmartCardExample
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than three arguments Main exits with code 2, which keeps a usage error
            // apart from the 1 returned when the card work fails.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: HSHostSmartCardExample <reader name> <user PIN> <output file>");
                return 2;
            }
            var card = new SCardAPDUISO7816();
            // Each step inside the processor returns its failure code at once, which skips the
            // later steps that depend on it and makes that code ret; the lambda reads args from
            // Main, so the null passed as the processor argument is not used.
            var ret = WinSCard.InitWinSCardConnectionAndRunRequestProcessor(args[0], (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object arg) =>
            {
                var r = card.GetSerialNumber(hCard, proto, out string serialNumber);
                if (r != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    return r;
                }
                Console.WriteLine("Serial number: " + serialNumber);
                // VerifyUserPin only writes retries when the card reports tries left (63 Cx) or a
                // blocked PIN, so for any other failure the 0 set here is what gets printed.
                int retries = 0;
                r = card.VerifyUserPin(hCard, proto, args[1], ref retries);
                if (r != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    Console.WriteLine("PIN not verified: {0} tries left", retries);
                    return r;
                }
                Console.WriteLine("PIN verified");
                var APDUResp = new TALTABEX();
                var FCIType = new DECFCITYPE();
                // P2 asks the card to return the FCI, which SendSelectFileAPDUEx decodes into
                // FCIType's TLV entries; proto goes by ref.
                r = ISO7816.SendSelectFileAPDUEx(hCard, ref proto, 0x00, ISO7816.APDU_SELFILE_P1_MFDFEF, ISO7816.APDU_SELFILE_P2_RETFCI, 2, ISO7816.APDU_GLBLPLTFM_EF, ref APDUResp, FCIType);
                if (r != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    return r;
                }
                var sizeEntry = FCIType.TLVEntries.Find(e => (byte)e.tag == ISO7816.FCP_TAG_BNUMEX);
                if (sizeEntry == null)
                {
                    return SCardFunctionReturnCodes.SCARD_W_UNSUPPORTED_CARD;
                }
                // The size is read as two value bytes, high byte first: 01 2C gives 0x012C, which
                // is 300 bytes.
                UInt32 fileLength = (UInt32)((sizeEntry.value[0] << 8) | sizeEntry.value[1]);
                Console.WriteLine("Selected EF 0101: {0} bytes", fileLength);
                // CLA 00 and P1 P2 00 00 read from offset 0, so exactly fileLength bytes, the
                // whole EF, go into args[2].
                r = ISO7816.SendReadBinaryAPDUToFile(hCard, proto, 0x00, 0x00, 0x00, fileLength, args[2]);
                if (r == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    Console.WriteLine("Read EF 0101 into " + args[2]);
                }
                return r;
            }, null);
            Console.WriteLine("Result: " + ret);
            return ret == SCardFunctionReturnCodes.SCARD_S_SUCCESS ? 0 : 1;
        }
    }
}
