using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using HSWinSCard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HSHostSmartCardLib.Tests
{
    //Starts the stand-in card (stubs/VirtualCard) in the vpcd reader, with a file of its own, and takes it out again.
    public sealed class StandInCard : IDisposable
    {
        public const string Reader = "Virtual PCD 00 00";
        public const string UserPin = "1234";
        public const string AdminPin = "87654321";
        public static readonly byte[] UserPinBlock = { 0x31, 0x32, 0x33, 0x34, 0xFF, 0xFF, 0xFF, 0xFF };
        public readonly byte[] Data = new byte[300];
        private readonly string file = Path.GetTempFileName();
        private readonly Process process;

        public StandInCard()
        {
            new Random(7816).NextBytes(Data);
            File.WriteAllBytes(file, Data);
            process = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "VirtualCard.dll"), file, UserPin, AdminPin, "a1b2c3d4" });
            for (int i = 0; WinSCard.InitWinSCardConnectionAndRunRequestProcessor(Reader, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) => SCardFunctionReturnCodes.SCARD_S_SUCCESS, null) != SCardFunctionReturnCodes.SCARD_S_SUCCESS; i++, Thread.Sleep(100))
            {
                if (i == 100)
                {
                    Dispose();
                    Assert.Fail("the reader does not show the stand-in card");
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            //pcscd polls the reader: let it see this card go before the next one comes.
            Thread.Sleep(1000);
            File.Delete(file);
        }

        //Runs the job on one connection to the card.
        public static void Run(Action<IntPtr, SCARD_IO_REQUEST> job)
        {
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.InitWinSCardConnectionAndRunRequestProcessor(Reader, (ref IntPtr hContext, ref IntPtr hCard, SCARD_IO_REQUEST proto, object args) =>
            {
                job(hCard, proto);
                return SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            }, null));
        }
    }
}
