// Stand-in for the smart card (not the real device): an ISO 7816-4 card played inside the vpcd
// virtual reader of pcscd, as ../shared/CARD.md specifies. It holds MF 3F00, DF 0100 and the
// transparent EF 0101 (the bytes of a file), a user PIN, an admin PIN and a serial number.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace VirtualCard
{
    public class Program
    {
        private static readonly byte[] ATR = { 0x3B, 0x80, 0x80, 0x01, 0x01 };
        private const int MF = 0x3F00, DF = 0x0100, EF = 0x0101;
        private const int USER = 0, ADMIN = 1;

        private readonly byte[] efData;
        private readonly byte[] serial;
        private readonly byte[][] pins = new byte[2][];
        private readonly int[] tries = { 3, 3 };
        private readonly bool[] verified = new bool[2];
        private int current = -1;
        private byte[] waiting;

        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: VirtualCard <EF 0101 file> <user PIN> <admin PIN> <serial, 4 bytes hex> [port] [host]");
                return 2;
            }
            var card = new Program(File.ReadAllBytes(args[0]), args[1], args[2], Convert.FromHexString(args[3]));
            using (var client = new TcpClient(args.Length > 5 ? args[5] : "localhost", args.Length > 4 ? int.Parse(args[4]) : 35963))
            {
                var stream = client.GetStream();
                var header = new byte[2];
                while (stream.ReadAtLeast(header, 2, false) == 2)
                {
                    var message = new byte[(header[0] << 8) | header[1]];
                    stream.ReadExactly(message);
                    var answer = card.Process(message);
                    if (answer != null)
                    {
                        stream.Write(new[] { (byte)(answer.Length >> 8), (byte)answer.Length });
                        stream.Write(answer);
                    }
                }
            }
            return 0;
        }

        private Program(byte[] efData, string userPin, string adminPin, byte[] serial)
        {
            this.efData = efData;
            this.serial = serial;
            pins[USER] = PinBlock(userPin);
            pins[ADMIN] = PinBlock(adminPin);
        }

        private static byte[] PinBlock(string pin)
        {
            var block = Enumerable.Repeat((byte)0xFF, 8).ToArray();
            Encoding.ASCII.GetBytes(pin).CopyTo(block, 0);
            return block;
        }

        private static byte[] SW(int sw, byte[] data = null)
        {
            return (data ?? new byte[0]).Concat(new[] { (byte)(sw >> 8), (byte)sw }).ToArray();
        }

        //A 1-byte message is a control (0 power off, 1 power on, 2 reset, 4 ATR); any other is a command APDU.
        private byte[] Process(byte[] message)
        {
            if (message.Length != 1)
            {
                return Command(message);
            }
            if (message[0] == 4)
            {
                return ATR;
            }
            verified[USER] = verified[ADMIN] = false;
            current = -1;
            waiting = null;
            return null;
        }

        private byte[] Command(byte[] apdu)
        {
            int n = apdu.Length - 4, lc = 0, le = -1;
            if (n < 0)
            {
                return SW(0x6700);
            }
            //Cases 1, 2S, 3S, 4S, 2E, 3E, 4E; Le absent is -1.
            if (n == 1)
            {
                le = apdu[4] == 0 ? 256 : apdu[4];
            }
            else if (n > 1 && apdu[4] != 0)
            {
                lc = apdu[4];
                if (n == 2 + lc)
                {
                    le = apdu[5 + lc] == 0 ? 256 : apdu[5 + lc];
                }
                else if (n != 1 + lc)
                {
                    return SW(0x6700);
                }
            }
            else if (n == 3)
            {
                le = (apdu[5] << 8) | apdu[6];
                le = le == 0 ? 65536 : le;
            }
            else if (n > 3)
            {
                lc = (apdu[5] << 8) | apdu[6];
                if (lc > 0 && n == 5 + lc)
                {
                    le = (apdu[5 + 2 + lc] << 8) | apdu[5 + 3 + lc];
                    le = le == 0 ? 65536 : le;
                }
                else if (lc == 0 || n != 3 + lc)
                {
                    return SW(0x6700);
                }
            }
            else if (n != 0)
            {
                return SW(0x6700);
            }
            byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            var data = apdu.Skip(n > 0 && apdu[4] == 0 ? 7 : 5).Take(lc).ToArray();
            if (!new byte[] { 0xA4, 0xC0, 0xB0, 0xCA, 0x20, 0x24, 0x2C }.Contains(ins))
            {
                return SW(0x6D00);
            }
            if (cla != (ins == 0xCA ? 0x80 : 0x00))
            {
                return SW(0x6E00);
            }
            switch (ins)
            {
                case 0xA4:
                    return Select(p1, p2, data, le);
                case 0xC0:
                    return GetResponse(le);
                case 0xB0:
                    return ReadBinary(p1, p2, le);
                case 0xCA:
                    return GetData(p1, p2, le);
                default:
                    return PinCommand(ins, p2, data);
            }
        }

        private byte[] Select(byte p1, byte p2, byte[] data, int le)
        {
            // ISO 7816-4 also selects by DF name (P1 04) and by path; this card only serves P1 00
            // and answers 6A 86 to the other modes.
            if (p1 != 0x00)
            {
                return SW(0x6A86);
            }
            int fid = data.Length == 2 ? (data[0] << 8) | data[1] : -1;
            if (fid != MF && fid != DF && fid != EF)
            {
                return SW(0x6A82);
            }
            current = fid;
            if (p2 == 0x0C)
            {
                return SW(0x9000);
            }
            var fcp = new byte[] { 0x82, 0x01, (byte)(fid == EF ? 0x01 : 0x38), 0x83, 0x02, data[0], data[1] };
            if (fid == EF)
            {
                fcp = fcp.Concat(new byte[] { 0x80, 0x02, (byte)(efData.Length >> 8), (byte)efData.Length }).ToArray();
            }
            fcp = new byte[] { 0x62, (byte)fcp.Length }.Concat(fcp).ToArray();
            if (le >= 0)
            {
                return SW(0x9000, fcp.Take(le).ToArray());
            }
            waiting = fcp;
            return SW(0x6100 | fcp.Length);
        }

        private byte[] GetResponse(int le)
        {
            if (waiting == null)
            {
                return SW(0x6985);
            }
            var answer = waiting.Take(le < 0 ? waiting.Length : le).ToArray();
            waiting = null;
            return SW(0x9000, answer);
        }

        private byte[] ReadBinary(byte p1, byte p2, int le)
        {
            // In ISO 7816-4 a set top bit of P1 names a short EF identifier; this card refuses
            // such a read with 6A 86 instead of serving it.
            if ((p1 & 0x80) != 0)
            {
                return SW(0x6A86);
            }
            if (current != EF)
            {
                return SW(0x6986);
            }
            if (!verified[USER])
            {
                return SW(0x6982);
            }
            int offset = (p1 << 8) | p2, wanted = Math.Max(le, 0);
            if (offset > efData.Length)
            {
                return SW(0x6B00);
            }
            var answer = efData.Skip(offset).Take(wanted).ToArray();
            return SW(answer.Length < wanted ? 0x6282 : 0x9000, answer);
        }

        //CPLC: 9F 7F 2A and 42 bytes, zero but for the IC serial number at bytes 12 to 15.
        private byte[] GetData(byte p1, byte p2, int le)
        {
            if (p1 != 0x9F || p2 != 0x7F)
            {
                return SW(0x6A88);
            }
            if (le != 0x2D)
            {
                return SW(0x6C2D);
            }
            var cplc = new byte[0x2D];
            cplc[0] = 0x9F;
            cplc[1] = 0x7F;
            cplc[2] = 0x2A;
            serial.CopyTo(cplc, 3 + 12);
            return SW(0x9000, cplc);
        }

        //VERIFY (20), CHANGE REFERENCE DATA (24), RESET RETRY COUNTER (2C, user PIN, checked by the admin PIN).
        private byte[] PinCommand(byte ins, byte p2, byte[] data)
        {
            int reference = p2 == 0x81 ? USER : (p2 == 0x82 && ins != 0x2C) ? ADMIN : -1;
            if (reference < 0)
            {
                return SW(0x6A88);
            }
            if (ins == 0x20 && data.Length == 0)
            {
                return SW(tries[reference] == 0 ? 0x6983 : verified[reference] ? 0x9000 : 0x63C0 | tries[reference]);
            }
            if (data.Length != (ins == 0x20 ? 8 : 16))
            {
                return SW(0x6700);
            }
            int sw = Check(ins == 0x2C ? ADMIN : reference, data.Take(8).ToArray());
            if (sw == 0x9000 && ins != 0x20)
            {
                pins[reference] = data.Skip(8).ToArray();
                tries[reference] = 3;
            }
            return SW(sw);
        }

        private int Check(int reference, byte[] pinBlock)
        {
            if (tries[reference] == 0)
            {
                return 0x6983;
            }
            if (!pinBlock.SequenceEqual(pins[reference]))
            {
                return 0x63C0 | --tries[reference];
            }
            tries[reference] = 3;
            verified[reference] = true;
            return 0x9000;
        }
    }
}
