using System;
using System.IO;
using HSWinSCard;
using NLog;
using HSUtils;
using System.Linq;

namespace OBLATIX
{
  public static class ISO7816
  {
    /* Variables and Constants */
    public static UInt16 APDUBUFF_MAX_SZ = 65535;
    public static byte ADPU_ERR_INVCTX = 1;
    public static byte APDU_ERR_INVBUF = 2;
    //APDU Flags
    public static byte ADPU_B1 = 0x01;
    public static byte ADPU_B2 = 0x02;
    public static byte ADPU_B3 = 0x04;
    public static byte ADPU_B4 = 0x08;
    public static byte ADPU_B5 = 0x10;
    public static byte ADPU_B6 = 0x20;
    public static byte APDU_B7 = 0x40;
    public static byte APDU_B8 = 0x80;
    public static byte APDU_FLAG_REQUEST = ADPU_B1;
    public static byte APDU_FLAG_RESPONSE = ADPU_B2;
    //APDU GETDATA Command
    public static byte APDU_GETDATA = 0xCA;
    public static byte APDU_GETDATA_SW1_WARNING = 0x62;
    public static byte ADPU_GETDATA_SW2_CORRUPTED = 0x81;
    public static byte APDU_GETDATA_SW1_WRGLEN = 0x67;
    public static byte APDU_GETDATA_SW1_NOTSATISFIED = 0x69;
    public static byte ADPU_GETDATA_SW2_SECNOTSAT = 0x82;
    public static byte ADPU_GETDATA_SW2_CONNOTSAT = 0x85;
    public static byte APDU_GETDATA_SW1_UNAVAILABLE = 0x6A;
    public static byte APDU_GETDATA_SW2_NOTSUPPORTED = 0x81;
    public static byte APDU_GETDATA_SW2_DATANOTFOUND = 0x88;
    public static byte APDU_GETDATA_SW1_WRGLEN_EXACT = 0x6C;
    //APDU SelectFile Command
    public static byte APDU_SELECTFILE = 0xA4;
    public static byte APDU_SELFILE_P1_MFDFEF = 0x00;
    public static byte APDU_SELFILE_P1_CHILDDF = 0x01;
    public static byte APDU_SELFILE_P1_EFFROMDF = 0x02;
    public static byte ADPU_SELFILE_P1_DFOFDF = 0x03;
    public static byte APDU_SELFILE_P1_DFNAME = 0x04;
    public static byte APDU_SELFILE_P1_FROMMF = 0x08;
    public static byte APDU_SELFILE_P1_FROMDF = 0x09;
    public static byte APDU_SELFILE_P2_1STREC_MASK = 0x0C;
    public static byte APDU_SELFILE_P2_LSTREC_MASK = 0x0D;
    public static byte APDU_SELFILE_P2_NXTREC_MASK = 0x0E;
    public static byte ADPU_SELFILE_P2_PRVREC_MASK = 0x0F;
    public static byte ADPU_SELFILE_P2_FCITPL_MASK = 0x03;
    public static byte APDU_SELFILE_P2_FCPTPL_MASK = 0x07;
    public static byte ADPU_SELFILE_P2_FMDTPL_MASK = 0x0B;
    public static byte ADPU_SELFILE_P2_1STREC_ZERO = 0x00;
    public static byte APDU_SELFILE_SW1_WARNING = 0x62;
    public static byte APDU_SELFILE_SW2_FILEINV = 0x83;
    public static byte APDU_SELFILE_SW2_FCIINV = 0x84;
    public static byte APDU_SELFILE_SW1_ERROR = 0x6A;
    public static byte APDU_SELFILE_SW2_FUNCNOT = 0x81;
    public static byte APDU_SELFILE_SW2_NOFILE = 0x82;
    public static byte APDU_SELFILE_SW2_INVP1P2 = 0x86;
    public static byte APDU_SELFILE_SW2_WRNGLC = 0x07;
    public static byte APDU_SELFILE_P2_1STREC = 0x00;
    public static byte APDU_SELFILE_P2_LSTREC = 0x01;
    public static byte APDU_SELFILE_P2_PRVREC = 0x03;
    public static byte APDU_SELFILE_P2_RETFCI = 0x00;
    public static byte APDU_SELFILE_P2_RETFCP = 0x04;
    public static byte APDU_SELFILE_P2_RETFMD = 0x08;
    public static byte[] APDU_GLBLPLTFM_MF = { 0x3F, 0x00 };
    public static byte[] APDU_GLBLPLTFM_DF = { 0x01, 0x00 };
    public static byte[] APDU_GLBLPLTFM_EF = { 0x01, 0x01 };
    //APDU GetResponse Command
    public static byte APDU_GETRESPONSE = 0xC0;
    //APDU ReadBinary Command
    public static byte APDU_READBINARY = 0xB0;
    public static byte APDU_READBINMAX = 0xEE;
    //APDU VERIFY Command
    public static byte APDU_VERIFY = 0x20;
    public static byte APDU_VERIFY_P2_USERPIN = 0x81;
    public static byte APDU_VERIFY_P2_ADMINPIN = 0x82;
    public static byte APDU_PINBLOCK_SZ = 8;
    //APDU CHANGE REFERENCE DATA Command
    public static byte APDU_CHANGEREFDATA = 0x24;
    //APDU RESET RETRY COUNTER Command
    public static byte APDU_RESETRETRYCOUNTER = 0x2C;
    //FCI Return type definitions
    public static byte FCI_FCP_TMPL = 0x62;
    public static byte FCI_FMD_TMPL = 0x64;
    public static byte FCI_FCI_TMPL = 0x6F;
    public static string HSFCI_FCP_TMPL_STR = "File Control Parameters";
    public static string HSFCI_FMD_TMPL_STR = "File Management Data";
    public static string HSFCI_FCI_TMPL_STR = "File Control Information";
    //FCI TLV Tags
    public static byte FCP_TAG_BNUMEX = 0x80;
    public static byte FCP_TAG_BNUM = 0x81;
    public static byte FCP_TAG_FDBNUM = 0x82;
    public static byte FCP_TAG_FIDENT = 0x83;
    public static byte FCP_TAG_DFNAME = 0x84;
    public static byte FCP_TAG_PROPINF = 0x85;
    public static byte FCP_TAG_SATTRIB = 0x86;
    public static byte FCP_TAG_EFIDENT = 0x87;
    public static string FCP_TAG_BNUMEX_STR = "Number of data bytes in the file excluding strucutral information";
    public static string FCP_TAG_BNUM_STR = "Number of data bytes in the file including any structural information";
    public static string FCP_TAG_FDBNUM_STR = "File descriptor byte (field length denotes type)";
    public static string FCP_TAG_FIDENT_STR = "File identifier";
    public static string FCP_TAG_DFNAME_STR = "DF name";
    public static string FCP_TAG_PROPINF_STR = "Proprietary information";
    public static string FCP_TAG_SATTRIB_STR = "Security attributes";
    public static string FCP_TAG_EFIDENT_STR = "Identifier of an EF";
    //FCI File Descriptor (Template) Decode Constants
    public static byte FDES_FAC_NSHARE = 0x00; /* not shareable */
    public static byte FDES_FAC_SHARE = 0x7F; /* shareable */
    public static byte FDES_FT_WORKEF = 0x00; /* Working EF */
    public static byte FDES_FT_INTEF = 0x08; /* Internal EF */
    public static byte FDES_FT_PROPEF1 = 0x10; /* 10000 Proprietary 1 */
    public static byte FDES_FT_PROPEF2 = 0x18; /* 11000 Proprietary 2 */
    public static byte FDES_FT_PROPEF3 = 0x20; /* 100000 Proprietary 3 */
    public static byte FDES_FT_PROPEF4 = 0x28; /* 101000 Proprietary 4 */
    public static byte FDES_FT_PROPEF5 = 0x30; /* 110000 Proprietary 5 */
    public static byte FDES_FT_DF = 0x38; /* 111000 DF */
    // MSB, always 0
    public static byte FDES_FT_NOINFO = 0x00;
    public static byte FDES_FT_TRANSP = 0x01; /* 001 Transparent */
    public static byte FDES_FT_LINFIX = 0x02; /* 010 Linear fixed, no further info */
    public static byte FDES_FT_LINTLV = 0x03; /* 011 Linear fixed Simple-TLV */
    public static byte FDES_FT_LINVAR = 0x04; /* 100 Linear variable, no further info */
    public static byte FDES_FT_LINSPL = 0x05; /* 101 Linear variable Simple-TLV */
    public static byte FDES_FT_CYCLIC = 0x06; /* 110 Cyclic, no further info */
    public static byte FDES_FT_CYCTLV = 0x07; /* 111 Cyclic, Simple-TLV */
    public static byte FDES_FT_RFU = 0x80; /* RFU */
    public static string FDES_FAC_NSHARE_STR = "Not shareable";
    public static string FDES_FAC_SHARE_STR = "Shareable";
    public static string FDES_FT_WORKEF_STR = "Working EF";
    public static string FDES_FT_INTEF_STR = "Internal EF";
    public static string FDES_FT_PROPEF1_STR = "Proprietary field 1";
    public static string FDES_FT_PROPEF2_STR = "Proprietary field 2";
    public static string FDES_FT_PROPEF3_STR = "Proprietary field 3";
    public static string FDES_FT_PROPEF4_STR = "Proprietary field 4";
    public static string FDES_FT_PROPEF5_STR = "Proprietary field 5";
    public static string FDES_FT_DF_STR = "DF";
    public static string FDES_FT_NOINFO_STR = "No information given";
    public static string FDES_FT_TRANSP_STR = "Transparent";
    public static string FDES_FT_LINFIX_STR = "Linear fixed, no further info";
    public static string FDES_FT_LINTLV_STR = "Linear fixed Simple-TLV";
    public static string FDES_FT_LINVAR_STR = "Linear variable, no further info";
    public static string FDES_FT_LINSPL_STR = "Linear variable Simple-TLV";
    public static string FDES_FT_CYCLIC_STR = "Cyclic, no further info";
    public static string FDES_FT_CYCTLV_STR = "Cyclic, Simple-TLV";
    public static string FDES_FT_RFU_STR = "RFU";


    /* ISO 7816 External Methods */
    public static SCardFunctionReturnCodes SendAPDU(IntPtr hCard, SCARD_IO_REQUEST proto,
                                                     byte cls, byte ins, byte p1, byte p2, UInt16 len, byte[] data,
                                                     UInt16 expected, ref TALTABEX APDUResp, ref UInt32 statusWord)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      UInt32 bufLen = 0;
      byte[] buffer = null;
      UInt32 index = 0;

      try
      {
        //Allocate a buffer based on What we consider the maximum APDU request message size.
        buffer = new byte[APDUBUFF_MAX_SZ];
        //Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (APDUResp == null) { throw new SCardException("TALTABEX argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Reset the APDUResp instance.
        APDUResp.reset();
        //Sanitize the given and expected buffer and clear it for processing.
        //It is assumed here that we have a flat memcpy worth of data as the calling argument of data.
        bufLen = APDUResp.bufSz;
        Array.Clear(buffer, 0, (int)bufLen);
        Array.Clear(APDUResp.buf, 0, (int)bufLen);
        //Populate the Case 1 and 2a/b command instruction
        buffer[0] = cls;
        buffer[1] = ins;
        buffer[2] = p1;
        buffer[3] = p2;
        buffer[4] = 0x00; buffer[5] = 0x00;
        //Populate data buffer depending on the supplied arguments.
        //Case 2a (short)
        if (expected > 0 && data == null)
        {
          if (expected <= 0xFF) { buffer[4] = (byte)(expected); index = 5; }
          else
          {
            buffer[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(expected).Reverse().ToArray() : BitConverter.GetBytes(expected), 0, buffer, 5, 2);
            index = 7;
          }
        }
        //Case 3/4 (click) Add data to buffer width expected
        else if (data != null && len > 0)
        {
          UInt32 dataIndex = 0;
          if (len <= 0xFF && expected <= 0xFF) { buffer[4] = (byte)(len); dataIndex = 5; }
          else
          {
            buffer[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(len).Reverse().ToArray() : BitConverter.GetBytes(len), 0, buffer, 5, 2);
            dataIndex = 7;
          }
          Array.Copy(data, 0, buffer, dataIndex, len);
          index = dataIndex + len;
          if (expected > 0)
          {
            dataIndex = index;
            if (len <= 0xFF && expected <= 0xFF)
            {
              buffer[dataIndex] = (byte)expected;
              index = dataIndex + 1;
            }
            else
            {
              Array.Copy(
                  BitConverter.IsLittleEndian ?
                      BitConverter.GetBytes(expected).Reverse().ToArray() :
                      BitConverter.GetBytes(expected),
                  0,
                  buffer,
                  dataIndex,
                  2);
              index = dataIndex + 2;
            }
          }
          else
          {
            dataIndex = index;
            buffer[dataIndex] = 0x00;
            index += len <= 0xFF ? 1u : 2u; //Le 00, or 00 00 after an extended Lc.
          }
        }
        //Case 1
        else { index = 4; } //Nothing more to add, close the command.
        //Send the APDU request
        bufLen = APDUResp.bufSz;
        retVal = WinSCard.SCardTransmit(hCard, proto, buffer, index /* buffer length */, null, APDUResp.buf, ref bufLen);
        if (retVal == SCardFunctionReturnCodes.Success)
        {
          //We expect to get back at least the length of the status words.
          if (bufLen >= 0x02)
          {
            APDUResp.cls = buffer[0];
            APDUResp.ins = buffer[1];
            APDUResp.p1 = buffer[2];
            APDUResp.p2 = buffer[3];
            retVal = ProcessAPDUResponse(APDUResp.ins, APDUResp.buf, bufLen, ref APDUResp);
            if (retVal != SCardFunctionReturnCodes.Success) { throw new SCardException("ProcessAPDUResponse failed", retVal); }
            statusWord = ((UInt32)(APDUResp.sw1) * 256) + ((UInt32)(APDUResp.sw2));
          }
          else
          {
            statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
          }
        }
        else
        {
          statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        //Reset the APDUResp instance.
        APDUResp?.reset();
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes SendGetDataAPDU(IntPtr hCard, SCARD_IO_REQUEST proto,
                                                       byte cls, byte p1, byte p2, UInt16 expected,
                                                       ref TALTABEX APDUResp, ref UInt32 statusWord)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      UInt32 bufLen = 0;
      UInt32 _bufLen = 0;
      byte[] buffer = null;
      UInt32 index = 0;

      try
      {
        //Allocate a buffer based on What we consider the maximum APDU request message size.
        buffer = new byte[APDUBUFF_MAX_SZ];
        //Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (APDUResp == null) { throw new SCardException("TALTABEX argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Reset the APDUResp instance.
        APDUResp.reset();
        //Sanitize the given and expected buffer and clear it for processing.
        bufLen = APDUResp.bufSz;
        _bufLen = bufLen;
        Array.Clear(buffer, 0, (int)_bufLen);
        Array.Clear(APDUResp.buf, 0, (int)_bufLen);
        //Populate the Case 1 and 2a/b command instruction
        buffer[0] = cls;
        buffer[1] = APDU_GETDATA;
        buffer[2] = p1;
        buffer[3] = p2;
        if (expected > 0)
        {
          if (expected <= 0xFF) { buffer[4] = (byte)(expected); index = 5; }
          else
          {
            buffer[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(expected).Reverse().ToArray() : BitConverter.GetBytes(expected), 0, buffer, 5, 2);
            index = 7;
          }
        }
        else { index = 4; }
        //Send the APDU request
        _bufLen = APDUResp.bufSz;
        retVal = WinSCard.SCardTransmit(hCard, proto, buffer, index /* buffer length */, null, APDUResp.buf, ref _bufLen);
        if (retVal == SCardFunctionReturnCodes.Success)
        {
          //We expect to get back at least the length of the status words.
          if (_bufLen >= 0x02)
          {
            APDUResp.cls = buffer[0];
            APDUResp.ins = buffer[1];
            APDUResp.p1 = buffer[2];
            APDUResp.p2 = buffer[3];
            retVal = ProcessAPDUResponse(APDUResp.ins, APDUResp.buf, _bufLen, ref APDUResp);
            if (retVal != SCardFunctionReturnCodes.Success) { throw new SCardException("ProcessAPDUResponse failed", retVal); }
            //Check the status words and attmempt retry with the correct file length
            if (APDUResp.sw1 == APDU_GETDATA_SW1_WRGLEN_EXACT)
            {
              buffer[4] = APDUResp.sw2;
              index = 5;
              _bufLen = bufLen;
              Array.Clear(APDUResp.buf, 0, (int)_bufLen);
              retVal = WinSCard.SCardTransmit(hCard, proto, buffer, index /* buffer length */, null, APDUResp.buf, ref _bufLen);
              if (retVal == SCardFunctionReturnCodes.Success)
              {
                APDUResp.cls = buffer[0];
                APDUResp.ins = buffer[1];
                APDUResp.p1 = buffer[2];
                APDUResp.p2 = buffer[3];
                retVal = ProcessAPDUResponse(APDUResp.ins, APDUResp.buf, _bufLen, ref APDUResp);
                if (retVal != SCardFunctionReturnCodes.Success) { throw new SCardException("ProcessAPDUResponse failed", retVal); }
              }
            }
            statusWord = ((UInt32)(APDUResp.sw1) * 256) + ((UInt32)(APDUResp.sw2));
          }
          else
          {
            statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
          }
        }
        else
        {
          statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        //Reset the APDUResp instance.
        APDUResp?.reset();
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes SendSelectFileAPDU(IntPtr hCard, SCARD_IO_REQUEST proto,
                                  byte cls, byte p1, byte p2, UInt16 len, byte[] data, UInt16 expected,
                                  ref TALTABEX APDUResp, ref UInt32 statusWord)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      UInt32 bufLen = 0;
      byte[] buffer = null;
      UInt32 index = 0;

      try
      {
        //Allocate a buffer based on What we consider the maximum APDU request message size.
        buffer = new byte[APDUBUFF_MAX_SZ];
        //Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (APDUResp == null) { throw new SCardException("TALTABEX argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Reset the APDUResp instance.
        APDUResp.reset();
        //Sanitize the given and expected buffer and clear it for processing.
        //It is assumed here that we have a flat memcpy worth of data as the calling argument of data.
        bufLen = APDUResp.bufSz;
        Array.Clear(buffer, 0, (int)bufLen);
        Array.Clear(APDUResp.buf, 0, (int)bufLen);
        //Populate the Case 1 and 2a/b/c command instruction
        buffer[0] = cls;
        buffer[1] = APDU_SELECTFILE;
        buffer[2] = p1;
        buffer[3] = p2;
        buffer[4] = 0x00; buffer[5] = 0x00;
        //Populate data buffer depending on the supplied arguments.
        //Case 2a (short)
        if (expected > 0 && data == null)
        {
          if (expected <= 0xFF) { buffer[4] = (byte)(expected); index = 5; }
          else
          {
            buffer[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(expected).Reverse().ToArray() : BitConverter.GetBytes(expected), 0, buffer, 5, 2);
            index = 7;
          }
        }
        //Case 3/4 (click) Add data to buffer width expected
        else if (data != null && len > 0)
        {
          UInt32 dataIndex = 0;
          if (len <= 0xFF && expected <= 0xFF) { buffer[4] = (byte)(len); dataIndex = 5; }
          else
          {
            buffer[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(len).Reverse().ToArray() : BitConverter.GetBytes(len), 0, buffer, 5, 2);
            dataIndex = 7;
          }
          Array.Copy(data, 0, buffer, dataIndex, len);
          index = dataIndex + len;
          if (expected > 0)
          {
            dataIndex = index;
            if (len <= 0xFF && expected <= 0xFF)
            {
              buffer[dataIndex] = (byte)expected;
              index = dataIndex + 1;
            }
            else
            {
              Array.Copy(
                  BitConverter.IsLittleEndian ?
                      BitConverter.GetBytes(expected).Reverse().ToArray() :
                      BitConverter.GetBytes(expected),
                  0,
                  buffer,
                  dataIndex,
                  2);
              index = dataIndex + 2;
            }
          }
        }
        //Case 1
        else { index = 4; } //Nothing more to add, close the command.
        //Send the APDU request
        bufLen = APDUResp.bufSz;
        retVal = WinSCard.SCardTransmit(hCard, proto, buffer, index /* buffer length */, null, APDUResp.buf, ref bufLen);
        if (retVal == SCardFunctionReturnCodes.Success)
        {
          //We expect to get back at least the length of the status words.
          if (bufLen >= 0x02)
          {
            APDUResp.cls = buffer[0];
            APDUResp.ins = buffer[1];
            APDUResp.p1 = buffer[2];
            APDUResp.p2 = buffer[3];
            retVal = ProcessAPDUResponse(APDUResp.ins, APDUResp.buf, bufLen, ref APDUResp);
            if (retVal != SCardFunctionReturnCodes.Success) { throw new SCardException("ProcessAPDUResponse failed", retVal); }
            //Set the status word to an explicit value here for return in the case we can get GetResponse.
            statusWord = ((UInt32)(APDUResp.sw1) * 256) + ((UInt32)(APDUResp.sw2));
          }
          else
          {
            statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
          }
        }
        else
        {
          statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        //Reset the APDUResp instance.
        APDUResp?.reset();
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes SendGetResponseAPDU(IntPtr hCard, SCARD_IO_REQUEST proto,
                                             byte cls, UInt16 expected, ref TALTABEX APDUResp, ref UInt32 statusWord)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      UInt32 bufLen = 0;
      byte[] buffer = null;
      UInt32 index = 0;

      try
      {
        //Allocate a buffer based on What we consider the maximum APDU request message size.
        buffer = new byte[APDUBUFF_MAX_SZ];
        //Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (APDUResp == null) { throw new SCardException("TALTABEX argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Reset the APDUResp instance.
        APDUResp.reset();
        //Sanitize the given and expected buffer and clear it for processing.
        bufLen = APDUResp.bufSz;
        Array.Clear(buffer, 0, (int)bufLen);
        Array.Clear(APDUResp.buf, 0, (int)bufLen);
        //Populate the Case 1 and 2a/b/c command instruction
        buffer[0] = cls;
        buffer[1] = APDU_GETRESPONSE;
        buffer[2] = 0x00;
        buffer[3] = 0x00;
        //Populate data buffer
        if (expected > 0)
        {
          if (expected <= 0xFF) { buffer[4] = (byte)(expected); index = 5; }
          else
          {
            buffer[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(expected).Reverse().ToArray() : BitConverter.GetBytes(expected), 0, buffer, 5, 2);
            index = 7;
          }
        }
        else { index = 4; }
        //Send the APDU request
        retVal = WinSCard.SCardTransmit(hCard, proto, buffer, index /* buffer length */, null, APDUResp.buf, ref bufLen);
        if (retVal == SCardFunctionReturnCodes.Success)
        {
          APDUResp.cls = buffer[0];
          APDUResp.ins = buffer[1];
          APDUResp.p1 = buffer[2];
          APDUResp.p2 = buffer[3];
          APDUResp.len = (UInt16)bufLen;
          //GetResponse, presume the status becomes inclusive from the buffer of the valid content and status words.
          if (bufLen > 0x02)
          {
            APDUResp.sw1 = APDUResp.buf[bufLen - 2];
            APDUResp.sw2 = APDUResp.buf[bufLen - 1];
            buffer[(int)bufLen - 2] = 0x00; buffer[(int)bufLen - 1] = 0x00;
            APDUResp.bufSz = (UInt16)(bufLen - 0x02);
            statusWord = ((UInt32)(APDUResp.sw1) * 256) + ((UInt32)(APDUResp.sw2));
          }
          else
          {
            statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
          }
        }
        else
        {
          statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        //Reset the APDUResp instance.
        APDUResp?.reset();
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes ProcessAPDUResponse(byte ins, byte[] buf, UInt32 len, ref TALTABEX APDUResp)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;

      try
      {
        if (buf == null) { throw new SCardException("The buffer argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (len <= 0) { throw new SCardException("The buffer length argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (APDUResp == null) { throw new SCardException("TALTABEX argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        // status words @ end of buffer
        if (len >= 0x02)
        {
          APDUResp.sw1 = buf[len - 2];
          APDUResp.sw2 = buf[len - 1];
          if (len > 0x02)
          {
            buf[len - 2] = 0x00;
            buf[len - 1] = 0x00;
            APDUResp.mask = APDU_FLAG_RESPONSE;
            APDUResp.bufSz = (UInt16)(len - 0x02);
          }
          else
          {
            APDUResp.bufSz = 0x00;
            APDUResp.len = 0x00;
          }
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        APDUResp?.reset();
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes GetResponseStatus(byte[] buf, byte len, ref bool success)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      success = false;

      //For test certification of the HSB2 host module, we just want to print errors
      try
      {
        if (buf == null || len < 0x02) { throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Expect the APDU response to have 0x90 0x00 @ end of buffer
        if (buf[len - 2] != 0x90 || buf[len - 1] != 0x00)
        {
          success = false;
        }
        else
        {
          success = true;
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        success = false;
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes SendReadBinaryAPDU(IntPtr hCard, SCARD_IO_REQUEST proto,
                                                          byte cls, byte p1, byte p2, UInt16 expected,
                                                          ref TALTABEX APDUResp, ref UInt32 statusWord)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      UInt32 bufLen = 0;
      byte[] buffer = null;
      UInt32 index = 0;

      try
      {
        //Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (APDUResp == null) { throw new SCardException("TALTABEX argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Reset the APDUResp instance.
        APDUResp.reset();
        // Copy the buffer length.
        bufLen = APDUResp.bufSz;
        //Allocate a buffer based on What we consider the maximum APDU request message size.
        buffer = new byte[APDUBUFF_MAX_SZ];
        //Sanitize the given and expected buffer and clear it for processing.
        //Clear APDUResp.buf with bufLen too.
        Array.Clear(buffer, 0, (int)bufLen);
        Array.Clear(APDUResp.buf, 0, (int)bufLen);
        //Populate the Case 1 and 2a/b/c command instruction
        buffer[0] = cls;
        buffer[1] = APDU_READBINARY;
        buffer[2] = p1;
        buffer[3] = p2;
        if (expected > 0)
        {
          if (expected <= 0xFF)
          {
            buffer[4] = (byte)expected;
            index = 5;
          }

          else
          {
            buffer[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(expected).Reverse().ToArray() : BitConverter.GetBytes(expected), 0, buffer, 5, 2);
            index = 7;
          }
        }
        else { index = 4; }
        //Send the APDU request
        bufLen = APDUResp.bufSz;
        retVal = WinSCard.SCardTransmit(hCard, proto, buffer, index /* buffer length */, null, APDUResp.buf, ref bufLen);
        if (retVal == SCardFunctionReturnCodes.Success)
        {
          //We expect to get back at least the length of the status words.
          if (bufLen >= 0x02)
          {
            APDUResp.cls = buffer[0];
            APDUResp.ins = buffer[1];
            APDUResp.p1 = buffer[2];
            APDUResp.p2 = buffer[3];
            APDUResp.len = (UInt16)bufLen;
            APDUResp.sw1 = APDUResp.buf[bufLen - 2];
            APDUResp.sw2 = APDUResp.buf[bufLen - 1];
            statusWord = ((UInt32)(APDUResp.buf[bufLen - 2]) * 256) + ((UInt32)(APDUResp.buf[bufLen - 1]));
            //Tidy up processing the buffer and stat words.
            if (bufLen > 0x02)
            {
              APDUResp.buf[bufLen - 2] = 0x00;
              APDUResp.buf[bufLen - 1] = 0x00;
              APDUResp.bufSz = (UInt16)(bufLen - 0x02);
            }
            else
            {
              APDUResp.bufSz = (UInt16)(bufLen);
            }
          }
          else
          {
            statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
          }
        }
        else
        {
          statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes SendReadBinaryAPDUToFile(IntPtr hCard, SCARD_IO_REQUEST proto,
                                                                 byte cls, byte p1, byte p2, UInt32 fileLength,
                                                                 string outputFile)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      TALTABEX APDUResp = null;
      UInt32 statusWord = 0;
      UInt16 totalBytesRead = 0;
      bool firstAction = true;
      byte _expected = APDU_READBINMAX;

      try
      {
        //Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (String.IsNullOrWhiteSpace(outputFile)) { throw new SCardException("output file argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        APDUResp = new TALTABEX();
        // 1. Check if we are doing a single read call or multiple.
        if (fileLength < APDU_READBINMAX)
        {
          retVal = SendReadBinaryAPDU(hCard, proto, cls, p1, p2, (byte)fileLength, ref APDUResp, ref statusWord);
          if (retVal == SCardFunctionReturnCodes.Success)
          {
            //Expect the APDU response to have 0x90 0x00 @ end of buffer
            if (APDUResp.sw1 == 0x90 && APDUResp.sw2 == 0x00)
            {
              //Now write the contents of the APDU response buffer to the file
              // Create a binary writer for the output file
              using (BinaryWriter writeBinary = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
              {
                // Write the data
                writeBinary.Write(APDUResp.buf, 0, (int)APDUResp.bufSz);
                writeBinary.Close();
              }
            }
            else
            {
              retVal = SCardFunctionReturnCodes.UnknownError;
            }
          }
        }
        //Handle lengths of APDU_READBINMAX or bigger
        else
        {
          retVal = SCardFunctionReturnCodes.Success;
          BinaryWriter binWriter = null;
          try
          {
            //2. Read the file in chunks of at most APDU_READBINMAX bytes.
            do
            {
              //Variant offset passing as we request each offset worth of buffer.
              retVal = SendReadBinaryAPDU(hCard, proto, cls, p1, p2, _expected, ref APDUResp, ref statusWord);
              if (retVal == SCardFunctionReturnCodes.Success)
              {
                //Expect the APDU response to have 0x90 0x00 @ end of buffer
                if (APDUResp.sw1 == 0x90 && APDUResp.sw2 == 0x00 && APDUResp.bufSz > 0)
                {
                  if (firstAction == true)
                  {
                    //Create a binary writer for the output file
                    binWriter = new BinaryWriter(File.Open(outputFile, FileMode.Create));
                    firstAction = false;
                  }
                  //Write the response buffer contents to the output file.
                  if (binWriter?.BaseStream != null) { binWriter.Write(APDUResp.buf, 0, (int)APDUResp.bufSz); }
                  totalBytesRead += APDUResp.bufSz;
                  byte[] bytes = BitConverter.GetBytes(totalBytesRead);
                  p2 = bytes[0];
                  p1 = bytes[1];
                  if (fileLength - totalBytesRead > APDU_READBINMAX)
                  {
                    _expected = APDU_READBINMAX;
                  }
                  else
                  {
                    _expected = (byte)(fileLength - totalBytesRead);
                  }
                  APDUResp.reset();
                  continue;
                }
                //Check that we have the status SW1 ==0x90 && SW2 ==0x00 && have a zero length buffer, then set success and
                //exit the processing loop.
                else if (APDUResp.sw1 == 0x90 && APDUResp.sw2 == 0x00 && APDUResp.bufSz == 0)
                {
                  retVal = SCardFunctionReturnCodes.Success;
                  break;
                }
                //Handle APDUResponse failures we know exactly what they are in the event we run out of content.
                else
                {
                  if (APDUResp.sw1 == 0x69 && APDUResp.sw2 == 0x82)
                  {
                    retVal = SCardFunctionReturnCodes.ISO7816_SW_SECSTATUSNOTSAT;
                  }
                  else
                  {
                    retVal = SCardFunctionReturnCodes.UnknownError;
                  }
                  throw new SCardException(String.Format("SendReadBinaryAPDU failed for the output file '" + outputFile + "'" + String.Format(" - SW1 = 0x{0:X2} SW2 = 0x{1:X2}", APDUResp.sw1, APDUResp.sw2)), retVal);
                }
              }
            }
            while (totalBytesRead < fileLength && retVal == SCardFunctionReturnCodes.Success);
          }
          catch (Exception ex)
          {
            throw ex;
          }
          finally
          {
            binWriter?.Close();
          }
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes SendReadBinaryAPDUToMemory(IntPtr hCard, SCARD_IO_REQUEST proto,
                                                              byte cls, byte p1, byte p2, UInt16 fileLength,
                                                              out byte[] outData, out UInt32 outDataSz)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;

      outData = null;
      outDataSz = 0;
      UInt32 statusWord = 0;
      UInt16 totalBytesRead = 0;
      byte _expected = APDU_READBINMAX;
      byte[] accBuf = null;
      UInt32 accBufLen = 0;
      TALTABEX APDUResp = null;
      String msg = String.Empty;

      try
      {
        //Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        APDUResp = new TALTABEX();
        // 1. Check if we are doing a single read call or multiple.
        if (fileLength < APDU_READBINMAX)
        {
          retVal = SendReadBinaryAPDU(hCard, proto, cls, p1, p2, fileLength, ref APDUResp, ref statusWord);
          if (retVal == SCardFunctionReturnCodes.Success)
          {
            //Expect the APDU response to have 0x90 0x00 @ end of buffer
            if (APDUResp.sw1 == 0x90 && APDUResp.sw2 == 0x00)
            {
              //Allocate a buffer to copy contents into for returning the total memory block.
              accBuf = new byte[APDUResp.bufSz];
              if (accBuf == null)
              {
                throw new SCardException("Failed to allocate memory for the response buffer", SCardFunctionReturnCodes.NoMemory);
              }
              Array.Copy(APDUResp.buf, 0, accBuf, 0, APDUResp.bufSz);
              accBufLen = APDUResp.bufSz;
            }
            else
            {
              retVal = SCardFunctionReturnCodes.UnknownError;
            }
          }
        }
        //Handle lengths of APDU_READBINMAX or bigger
        else
        {
          retVal = SCardFunctionReturnCodes.Success;
          do
          {
            //Variant offset passing as we request each offset worth of buffer.
            retVal = SendReadBinaryAPDU(hCard, proto, cls, p1, p2, _expected, ref APDUResp, ref statusWord);
            if (retVal == SCardFunctionReturnCodes.Success)
            {
              //Expect the APDU response to have 0x90 0x00 @ end of buffer
              if (APDUResp.sw1 == 0x90 && APDUResp.sw2 == 0x00 && APDUResp.bufSz > 0)
              {
                //Create the memory block from the first APDU response.
                if (accBuf == null)
                {
                  accBuf = new byte[APDUResp.bufSz];
                  if (accBuf == null)
                  {
                    throw new SCardException("Failed to allocate memory for the response buffer", SCardFunctionReturnCodes.NoMemory);
                  }
                  Array.Copy(APDUResp.buf, 0, accBuf, 0, APDUResp.bufSz);
                  accBufLen = APDUResp.bufSz;
                }
                else
                {
                  //Now write the contents of the APDU response buffer to the accumulator
                  Array.Resize(ref accBuf, (int)accBufLen + APDUResp.bufSz);
                  Array.Copy(APDUResp.buf, 0, accBuf, accBufLen, APDUResp.bufSz);
                  accBufLen += APDUResp.bufSz;
                }
                totalBytesRead += APDUResp.bufSz;
                byte[] bytes = BitConverter.GetBytes(totalBytesRead);
                p2 = bytes[0];
                p1 = bytes[1];
                if (fileLength - totalBytesRead > APDU_READBINMAX)
                {
                  _expected = APDU_READBINMAX;
                }
                else
                {
                  _expected = (byte)(fileLength - totalBytesRead);
                }
                APDUResp.reset();
                continue;
              }
              //Check that we have the status SW1 ==0x90 && SW2 ==0x00 && have a zero length buffer, then set success and
              //exit the processing loop.
              else if (APDUResp.sw1 == 0x90 && APDUResp.sw2 == 0x00 && APDUResp.bufSz == 0)
              {
                retVal = SCardFunctionReturnCodes.Success;
                break;
              }
              //Handle APDUResponse failures we know exactly what they are in the event we run out of content.
              else
              {
                if (APDUResp.sw1 == 0x69 && APDUResp.sw2 == 0x82)
                {
                  retVal = SCardFunctionReturnCodes.ISO7816_SW_SECSTATUSNOTSAT;
                }
                else
                {
                  retVal = SCardFunctionReturnCodes.UnknownError;
                }
                throw new SCardException(String.Format("SendReadBinaryAPDU failed to add data to memory block" + String.Format(" - SW1 = 0x{0:X2} SW2 = 0x{1:X2}", APDUResp.sw1, APDUResp.sw2)), retVal);
              }
            }
          } while (totalBytesRead < fileLength && retVal == SCardFunctionReturnCodes.Success);
        }
        outData = accBuf;
        outDataSz = accBufLen;
      }
      catch (Exception e)
      {
        msg = String.Empty;
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    //Selects a file and decodes the returned FCI template into FCIType.
    public static SCardFunctionReturnCodes SendSelectFileAPDUEx(IntPtr hCard, ref SCARD_IO_REQUEST proto,
                              byte cls, byte p1, byte p2, UInt16 len, byte[] data,
                              ref TALTABEX APDUResp, DECFCITYPE FCIType)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      UInt32 outRecvBufSz = 0;
      //Vars
      bool retVmSuccess = false;
      byte expected = 0x00;

      try
      {
        //Step I: Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (APDUResp == null) { throw new SCardException("TALTABEX argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Reset the APDUResp instance.
        APDUResp.reset();
        //Step II: Send APDU for the select file request with FCI request
        retVal = SendSelectFileAPDU(hCard, proto, cls, p1, p2, len, data, 0x00, ref APDUResp, ref outRecvBufSz);
        if (retVal != SCardFunctionReturnCodes.Success) { throw new SCardException("Failed to execute SELECTFILE APDU Request", retVal); }
        //Step III: Check if we got data with a success status.
        if (APDUResp.sw1 == 0x90 && APDUResp.sw2 == 0x00 && APDUResp.bufSz > 0)
        {
          //No action required go to next processing step.
          retVmSuccess = true;
        }
        //Step IV: If we do get an error check the state fo the response and remedy if required (due to T0 data request)
        else if (APDUResp.sw1 == 0x61 && APDUResp.sw2 > 0x00)
        {
          //Submit GetResponse request.
          expected = APDUResp.sw2;
          APDUResp.reset();
          retVal = SendGetResponseAPDU(hCard, proto, 0x00, expected, ref APDUResp, ref outRecvBufSz);
          if (retVal != SCardFunctionReturnCodes.Success) { throw new SCardException("Failed to execute GETRESPONSE APDU Request(2)", retVal); }
          retVmSuccess = true;
        }
        //Any other status but 90 00 means the file was not selected.
        else if (APDUResp.sw1 != 0x90 || APDUResp.sw2 != 0x00)
        {
          throw new SCardException(String.Format("SELECTFILE failed - SW1 = 0x{0:X2} SW2 = 0x{1:X2}", APDUResp.sw1, APDUResp.sw2), SCardFunctionReturnCodes.UnknownError);
        }
        //Step V: If the call succeeds and the buffer is not null do the processing of the FCI and populate the FCI object.
        if (FCIType != null && retVmSuccess == true)
        {
          if ((APDUResp.bufSz > 0 && APDUResp.buf[0] == FCI_FCP_TMPL) ||
                APDUResp.buf[0] == FCI_FMD_TMPL || APDUResp.buf[0] == FCI_FCI_TMPL)
          {
            DecodeFCIType(APDUResp.buf, APDUResp.bufSz, FCIType);
            retVal = SCardFunctionReturnCodes.Success;
          }
          else
          {
            retVal = SCardFunctionReturnCodes.SC_ERROR_ILLEGAL_FCI_RETURNED;
          }
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes SendVerifyAPDU(IntPtr hCard, SCARD_IO_REQUEST proto,
                                                    byte cls, byte p1, byte p2, UInt16 len, byte[] data, UInt16 expected,
                                                    ref TALTABEX APDUResp, ref UInt32 statusWord)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      byte[] localBuf = null;
      UInt32 bufLen = 0;
      UInt32 index = 0;

      try
      {
        //Input checking
        if (hCard == IntPtr.Zero) { throw new SCardException("Invalid Smart Card Handle", SCardFunctionReturnCodes.InvalidParameter); }
        if (proto == null) { throw new SCardException("Protocol argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        if (APDUResp == null) { throw new SCardException("TALTABEX argument is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Reset the APDUResp instance.
        APDUResp.reset();
        // Copy the buffer length.
        bufLen = APDUResp.bufSz;
        //Create a local buffer for the APDU command and assign command instruction
        localBuf = new byte[APDUBUFF_MAX_SZ];
        localBuf[0] = cls;
        localBuf[1] = APDU_VERIFY;
        localBuf[2] = p1;
        localBuf[3] = p2;
        //Populate data buffer depending on the supplied arguments.
        //Case 2a
        if (expected > 0 && data == null)
        {
          if (expected <= 0xFF) { localBuf[4] = (byte)(expected); index = 5; }
          else
          {
            localBuf[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(expected).Reverse().ToArray() : BitConverter.GetBytes(expected), 0, localBuf, 5, 2);
            index = 7;
          }
        }
        //Case 3/4
        else if (data != null && len > 0)
        {
          UInt32 dataIndex = 0;
          if (len <= 0xFF) { localBuf[4] = (byte)(len); dataIndex = 5; }
          else
          {
            localBuf[4] = (byte)(0);
            Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(len).Reverse().ToArray() : BitConverter.GetBytes(len), 0, localBuf, 5, 2);
            dataIndex = 7;
          }
          Array.Copy(data, 0, localBuf, dataIndex, len);
          index = dataIndex + len;
          if (expected > 0)
          {
            dataIndex = index;
            if (len <= 0xFF && expected <= 0xFF)
            {
              localBuf[dataIndex] = (byte)expected;
              index = dataIndex + 1;
            }
            else
            {
              Array.Copy(BitConverter.IsLittleEndian ? BitConverter.GetBytes(expected).Reverse().ToArray() : BitConverter.GetBytes(expected), 0, localBuf, (int)dataIndex, 2);
              index = dataIndex + 2;
            }
          }
        }
        //Case 1
        else { index = 4; } //Nothing more to add, close the command.
        //Send the APDU command and return relevant handles and types.
        bufLen = APDUResp.bufSz;
        retVal = WinSCard.SCardTransmit(hCard, proto, localBuf, index, null, APDUResp.buf, ref bufLen);
        if (retVal == SCardFunctionReturnCodes.Success)
        {
          if (bufLen >= 0x02)
          {
            APDUResp.cls = localBuf[0];
            APDUResp.ins = localBuf[1];
            APDUResp.p1 = localBuf[2];
            APDUResp.p2 = localBuf[3];
            APDUResp.len = (UInt16)bufLen;
            APDUResp.sw1 = APDUResp.buf[bufLen - 2];
            APDUResp.sw2 = APDUResp.buf[bufLen - 1];
            //Tidy up processing the buffer and stat words.
            if (bufLen > 0x02)
            {
              APDUResp.buf[bufLen - 2] = 0x00;
              APDUResp.buf[bufLen - 1] = 0x00;
              APDUResp.bufSz = (UInt16)(bufLen - 0x02);
            }
            else
            {
              APDUResp.bufSz = (UInt16)(bufLen);
            }
            statusWord = ((UInt32)(APDUResp.sw1) * 256) + ((UInt32)(APDUResp.sw2));
          }
          else
          {
            statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
          }
        }
        else
        {
          statusWord = ((UInt32)(APDUResp.buf[0]) * 256) + ((UInt32)(APDUResp.buf[1]));
        }
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes DecodeAPDURespToString(ref TALTABEX APDUCont, out string decoded)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      string decodedResp = String.Empty;

      try
      {
        if (APDUCont == null)
        {
          return SCardFunctionReturnCodes.InvalidParameter;
        }

        if ((APDUCont.mask & APDU_FLAG_RESPONSE) == APDU_FLAG_RESPONSE)
        {
          decodedResp += "Mask: Response\n";
        }
        else if ((APDUCont.mask & APDU_FLAG_REQUEST) == APDU_FLAG_REQUEST)
        {
          decodedResp += "Mask: Request\n";
        }

        decodedResp += string.Format("Class:       0x{0:X2}\n", (int)APDUCont.cls);
        decodedResp += string.Format("Instruction: 0x{0:X2}\n", (int)APDUCont.ins);
        decodedResp += string.Format("P1: 0x{0:X2}\n", (int)APDUCont.p1);
        decodedResp += string.Format("P2: 0x{0:X2}\n", (int)APDUCont.p2);
        decodedResp += string.Format("LE: 0x{0:X2}\n", (int)APDUCont.len);
        decodedResp += string.Format("Buffer Length: {0}\n", (int)APDUCont.bufSz);
        if (APDUCont.bufSz > 0)
        {
          decodedResp += string.Format("Buffer Contents: \n");
          decodedResp += Utilities.DumpHexWithAscii(APDUCont.buf, (int)APDUCont.bufSz);
        }
        decodedResp += string.Format("SW1: 0x{0:X2}\n", (int)APDUCont.sw1);
        decodedResp += string.Format("SW2: 0x{0:X2}\n", (int)APDUCont.sw2);
        retVal = SCardFunctionReturnCodes.Success;
      }
      catch (Exception e)
      {
        string msgEx = String.Empty;
        decodedResp = String.Empty;
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msgEx = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msgEx = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msgEx);
      }
      finally
      {
        decoded = decodedResp;
      }
      return retVal;
    }
    public static SCardFunctionReturnCodes DecodeFCIType(byte[] buf, UInt32 bufSz, DECFCITYPE FCIType)
    {
      SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.Success;
      byte arrayIndex = 0;
      byte expectedBufLen = 0;

      try
      {
        if (buf == null || bufSz == 0 || FCIType == null || bufSz < 2) { throw new SCardException("One ore more calling arguments is invalid", SCardFunctionReturnCodes.InvalidParameter); }
        //Cap the compy if the calller has provided a larger l + {content} than the DECFCITYPE structure.
        if (bufSz > (UInt32)(FCIType.rawBuf?.Length)) { bufSz = (byte)(FCIType.rawBuf?.Length); }
        //Copy the contents of the buffer to the TLVs content buffer and decode the expected type.
        Array.Copy(buf, FCIType.rawBuf, bufSz);
        FCIType.type = FCIType.rawBuf[0];
        expectedBufLen = FCIType.rawBuf[1];
        //Explode the file control descriptor into TLVs and store in TLV entries.
        FCIType.TLVEntries.Clear();
        //Skip the Tag and Lenfth
        arrayIndex = (byte)(arrayIndex + 0x02);
        do
        {
          HSWinSCard.TLVENTRY tlvEntry = new HSWinSCard.TLVENTRY();
          tlvEntry.mask = (TlvEntryDefs)0;
          tlvEntry.tag = (HSWinSCard.TLVTAG)(FCIType.rawBuf[arrayIndex]);
          arrayIndex = (byte)(arrayIndex + 0x01);
          tlvEntry.len = FCIType.rawBuf[arrayIndex];
          arrayIndex = (byte)(arrayIndex + 0x01);
          tlvEntry.value = new byte[tlvEntry.len];
          Array.Copy(FCIType.rawBuf, arrayIndex, tlvEntry.value, 0x00, tlvEntry.len);
          arrayIndex = (byte)(arrayIndex + (byte)(tlvEntry.len));
          FCIType.TLVEntries.Add(tlvEntry);
        }
        while (arrayIndex < expectedBufLen);
      }
      catch (Exception e)
      {
        string msg = String.Empty;
        if (e.GetType() == typeof(SCardException))
        {
          retVal = (e as SCardException).returnCode;
          msg = "WinSCard Exception Occurred - " + e.Message;
        }
        else
        {
          retVal = SCardFunctionReturnCodes.General;
          msg = "Exception Occurred - " + e.Message + ".";
        }
        LogManager.GetCurrentClassLogger()?.Error(msg);
      }
      return retVal;
    }
  }
}
