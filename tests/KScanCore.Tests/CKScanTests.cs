using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using KScan.Stubs;
using Xunit;

// CKScan is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KScan.Tests
{
    // Drives CKScan as its caller does, against the scanner stand-in of stubs/KdcScanner.
    public class CKScanTests : IDisposable
    {
        /// <summary>
        /// Each call to cb becomes one entry, so tests can check how a reply was split as well as
        /// its text.
        /// </summary>
        private readonly List<(byte[] data, bool bAddLF)> received = new List<(byte[] data, bool bAddLF)>();
        private KdcScanner scanner;

        /// <summary>
        /// The static constructor runs once for the whole class, so Init is called a single time
        /// for every test.
        /// </summary>
        static CKScanTests()
        {
            CKScan.Init();
            // CKScan reads the port on thread-pool threads while a test sleeps in its commands and waits:
            // keep threads at hand, or a reply may come after CKScan stops waiting for it.
            ThreadPool.SetMinThreads(16, 16);
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so cb is pointed again at this instance's
        /// list.
        /// </summary>
        public CKScanTests()
        {
            CKScan.cb = (buffer, length, bAddLF) =>
            {
                // cb runs on CKScan's reading threads while the test thread reads the list, hence
                // the lock and the copy of only the first length bytes.
                lock (received)
                    received.Add((buffer.Take(length).ToArray(), bAddLF));
            };
        }

        public void Dispose()
        {
            CKScan.Close();
            // The scanner is null in a test that never calls Open, such as the one where nothing
            // answers.
            scanner?.Dispose();
        }

        private static string TempPortName()
        {
            return Path.Combine(Path.GetTempPath(), "kdc-" + Guid.NewGuid().ToString("N"));
        }

        private void Open(bool bIsKdc300 = false)
        {
            scanner = new KdcScanner(TempPortName(), bIsKdc300);
            Assert.True(CKScan.Open(scanner.PortName));
        }

        private string ReceivedText()
        {
            lock (received)
                return string.Concat(received.Select(r => Encoding.ASCII.GetString(r.data)));
        }

        private void WaitForReceived(string text)
        {
            // The loop polls up to 50 times at 100 ms, about five seconds, and the assertion then
            // reports any mismatch.
            for (int i = 0; i < 50 && ReceivedText() != text; i++)
                Thread.Sleep(100);
            Assert.Equal(text, ReceivedText());
        }

        // A scan's live text reaches cb on another thread: wait for it before the next command.
        private void Scan(string text, byte type = KdcScanner.DefaultType, int qty = -1, bool bIsCompliant = true)
        {
            // received keeps everything, so the expected text is the earlier text followed by this
            // scan's text.
            string before = ReceivedText();
            scanner.Scan(text, type, qty, bIsCompliant);
            WaitForReceived(before + text);
        }

        private static string Text(byte[] bytes, int length)
        {
            return Encoding.ASCII.GetString(bytes, 0, length).Split('\0')[0];
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OpenWakesTheScannerAndReadsItsVersion(bool bIsKdc300)
        {
            Open(bIsKdc300);
            Assert.Equal(scanner.Version + "@", Text(CKScan.FWVersion, CKScan.FWVersion.Length));
            Assert.Equal(bIsKdc300, CKScan.bIs2byteLength);
        }

        [Fact]
        public void OpenFailsWhereNothingAnswers()
        {
            string portName = TempPortName();
            // socat joins two pseudo-terminals with nothing behind the far end, so the port opens
            // but no reply ever comes.
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={portName} pty,raw,echo=0,link={portName}.far");
            try
            {
                for (int i = 0; i < 50 && !File.Exists(portName); i++)
                    Thread.Sleep(100);
                Assert.False(CKScan.Open(portName));
            }
            finally
            {
                // This cleanup runs in finally even when the assertion fails, because no scanner
                // exists for Dispose to clean up.
                CKScan.Close();
                socat.Kill();
                socat.WaitForExit();
                File.Delete(portName);
                File.Delete(portName + ".far");
            }
        }

        [Fact]
        public void LiveScanReachesTheCallback()
        {
            Open();
            // The plain scanner.Scan is called here because waiting for the text is this test's
            // own assertion.
            scanner.Scan("4901234567894");
            WaitForReceived("4901234567894");
        }

        [Fact]
        public void RawCommandsHandTheirReplyToTheCallback()
        {
            Open();
            Assert.True(CKScan.SendCommand("M", true));
            Assert.Equal((scanner.SerialNumber + "@", true), (ReceivedText(), received.Single().bAddLF));

            for (char c = 'A'; c < 'F'; c++)
                Scan(new string(c, 200));
            received.Clear();
            CKScan.SendCommandEx("P", true);
            // ':P:' and five records of 206 bytes: 1033 bytes, handed on in pieces of 1000
            Assert.Equal(new[] { (1000, false), (33, true) }, received.Select(r => (r.data.Length, r.bAddLF)));
            Assert.StartsWith(":P:", ReceivedText());
            Assert.Contains(new string('E', 200), ReceivedText());
        }

        [Fact]
        public void GetSerialNumberReadsIt()
        {
            Open();
            CKScan.GetSerialNumber();
            Assert.Equal(scanner.SerialNumber, Text(CKScan.SerialNumber, CKScan.SerialNumber.Length));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BurstSyncReadsEveryStoredBarcode(bool bIsKdc300)
        {
            Open(bIsKdc300);
            string text = bIsKdc300 ? "KDC300-4901234567894" : "KDC200-4901234567894";
            Scan(text, 20);
            Scan("ITEM-7", 3, 5, false);
            Assert.Equal(2, CKScan.GetTotalSavedBarcode());

            Assert.Equal(2, CKScan.BurstSync());
            BarcodeData first = CKScan.Barcode[0], second = CKScan.Barcode[1];
            Assert.Equal(text, Text(first.value, first.count));
            // The same type byte 20 is expected back as 20 from a KDC300 but as 10 from a KDC200.
            Assert.Equal((bIsKdc300 ? 20 : 10, true), (first.type, first.bIsNormalData));
            Assert.Equal("ITEM-7", Text(second.value, second.count));
            Assert.Equal((3, false, 5, false), (second.type, second.bIsNormalData, second.qty, second.bIsCompliant));
        }

        [Fact]
        public void SingleSyncReadsOneStoredBarcode()
        {
            Open();
            Scan("SINGLE-0");
            Scan("SINGLE-1");
            // Index 1 is the second stored record, and SingleSync places it at the same index in
            // Barcode.
            Assert.True(CKScan.SingleSync(1));
            Assert.Equal("SINGLE-1", Text(CKScan.Barcode[1].value, CKScan.Barcode[1].count));
        }

        [Fact]
        public void SettingsAreSetAndReadBack()
        {
            Open();
            Assert.True(CKScan.SetSymbols(0x12345678));
            Assert.Equal(0x12345678u, CKScan.GetSymbols());
            Assert.True(CKScan.SetScanOption(0x0BADF00D));
            Assert.Equal(0x0BADF00Du, CKScan.GetScanOption());
            Assert.True(CKScan.SetSecurityLevel(3));
            Assert.Equal(3, CKScan.GetSecurityLevel());
            Assert.True(CKScan.SetMinBarcodeLength(12));
            Assert.Equal(12, CKScan.GetMinBarcodeLength());
            Assert.True(CKScan.SetReadingTimeout(9));
            Assert.Equal(9, CKScan.GetReadingTimeout());
            Assert.True(CKScan.SetReadingTimeout(0));
            // Reading the raw 't' setting shows that setting a timeout of 0 makes CKScan send 500.
            Assert.Equal(500, CKScan.SendCommand_GetLongHexNumber("t"));
            Assert.True(CKScan.SetBarcodeTerminator(7));
            Assert.Equal(7, CKScan.GetBarcodeTerminator());
            Assert.False(CKScan.SetBarcodeTerminator(10));     // not a digit: refused
            Assert.Equal(7, CKScan.GetBarcodeTerminator());
        }

        [Fact]
        public void Kdc300SettingsGoAsTwoNumbers()
        {
            Open(true);
            // KDC300 settings pass through FirstDword and SecondDword: the Set methods send both
            // fields, and the Get methods overwrite them.
            CKScan.FirstDword = 0x11223344;
            CKScan.SecondDword = 0x55667788;
            Assert.True(CKScan.SetSymbols300());
            CKScan.FirstDword = 0x99AABBCC;
            CKScan.SecondDword = 0xDDEEFF00;
            Assert.True(CKScan.SetSymbolOption300());

            CKScan.GetSymbols300();
            Assert.Equal((0x11223344u, 0x55667788u), (CKScan.FirstDword, CKScan.SecondDword));
            CKScan.GetSymbolOption300();
            Assert.Equal((0x99AABBCCu, 0xDDEEFF00u), (CKScan.FirstDword, CKScan.SecondDword));
        }
    }
}
