/*
 * Drives a serial scanner through one shared static receive buffer. Init must run first to hook
 * the DataReceived handler and allocate the record slots. Open or FindPortName then picks a port
 * at 115200 8N1, wakes the device and reads its firmware version, which decides whether stored
 * records use one-byte or two-byte lengths. Each command resets ptr, raises bIsOnCommand, writes
 * its text one character at a time and polls RxBuffer while the handler appends bytes; outside a
 * command the handler passes every arriving chunk straight to cb. BurstSync and SingleSync parse
 * downloaded replies into the Barcode array through MakeOneBarcodeData.
 */
using System;
using System.IO.Ports;
using System.Threading;			//for thread class use			2012/01/04

namespace KScan
{
    public class CKScan
    {
        /// <summary>
        /// Callbacks are handed RxBuffer itself in SendCommand and KDC_DataReceived, and ptr is
        /// reset right after, so the bytes are only valid during the call.
        /// </summary>
        public delegate void CallbackDelegate(byte[] buffer, int length, bool bAddLF);

        /// <summary>
        /// Set when FWVersion[5] is '3'; switches MakeOneBarcodeData to a big-endian two-byte
        /// length followed by the type byte.
        /// </summary>
        public static bool bIs2byteLength = false;
        /// <summary>
        /// Next Barcode slot that MakeOneBarcodeData writes; it is advanced only when a record is
        /// actually copied.
        /// </summary>
        public static int BarIndex = 0;
        /// <summary>
        /// Scratch text shared by every Set method to build the command before it is sent.
        /// </summary>
        private static string command = String.Empty;

        public static byte[] FWVersion = new byte[12];
        public static byte[] SerialNumber = new byte[10];

        /// <summary>
        /// While true, KDC_DataReceived keeps accumulating into RxBuffer for the polling code
        /// instead of forwarding each chunk to cb.
        /// </summary>
        private static bool bIsOnCommand = false;
        /// <summary>
        /// The handler always keeps one byte free past ptr so the reply can be zero-terminated.
        /// </summary>
        public static byte[] RxBuffer = new byte[0x32400];

        public static BarcodeData[] Barcode = new BarcodeData[10500];

        public static SerialPort Port = new SerialPort();
        public static CKScan.CallbackDelegate cb = null;

        /// <summary>
        /// Results of SendCommand_GetTwoLongHexNumber and inputs of the *300 Set methods; left
        /// unchanged when a reply has the wrong length.
        /// </summary>
        public static uint FirstDword = 0, SecondDword = 0;

        /// <summary>
        /// Write position in RxBuffer, shared between the serial event thread and the command
        /// methods.
        /// </summary>
        private static int ptr = 0;

        public static void DoCallback(byte[] buffer, int length, bool bAddLF, CallbackDelegate callback)
        {
            callback( buffer, length, bAddLF);
        }

        public static void Init()
        {
            // Without this handler nothing ever reaches RxBuffer, so every later wait or command
            // would time out.
            Port.DataReceived += new SerialDataReceivedEventHandler(KDC_DataReceived);

            // Slots are allocated once here; MakeOneBarcodeData writes into them and never creates
            // new ones.
            for (int i = 0; i < Barcode.Length; i++)                         //init buffer				2012/01/04
                CKScan.Barcode[i] = new BarcodeData();

        }

        public static void Close()
        {
            if (Port.IsOpen == true)
            {
                Port.Close();
            }
        }

        /// <summary>
        /// Returns the first port whose device answers the wake-up and version request, closed
        /// again afterwards, or null when none answers.
        /// </summary>
        public static string FindPortName()
        {
            string portname = null;
            string[] ports = SerialPort.GetPortNames();

            if (ports == null)
                return portname;

            for (int i = 0; i < ports.Length; i++)
            {
                try
                {
                    Port.BaudRate = 115200;
                    Port.DataBits = 8;
                    Port.StopBits = StopBits.One;
                    Port.Parity = Parity.None;
                    Port.PortName = ports[i];
                    Port.Open();

                }
                catch
                {
                    // A port that fails to open is skipped; IsOpen stays false, so the wake-up
                    // below is not tried.
                    ;
                }
                if ((Port.IsOpen == true) && (CKScan.WaitForWakeup() == true))
                {
                    try
                    {
                        CKScan.GetFWVersion();
                        CKScan.bIs2byteLength = false;
                        // The sixth version character selects the record layout used when parsing
                        // downloads.
                        if (FWVersion[5] == (byte)'3')
                            CKScan.bIs2byteLength = true;

                        Port.Close();
                        portname = ports[i];
                    }
                    catch
                    {
                        continue;
                    }
                    break;
                }
                CKScan.Close();
            }
            return portname;
        }

        /// <summary>
        /// Opens the first port that opens at all, with no wake-up or version check, so
        /// bIs2byteLength keeps its previous value.
        /// </summary>
        public static bool Open()
        {
            string[] ports = SerialPort.GetPortNames();

            if (ports == null)
                return false;

            for (int i = 0; i < ports.Length; i++)
            {
                try
                {
                    Port.BaudRate = 115200;
                    Port.DataBits = 8;
                    Port.StopBits = StopBits.One;
                    Port.Parity = Parity.None;
                    Port.PortName = ports[i];
                    Port.Open();
                }
                catch
                {
                    ;
                }
                if (Port.IsOpen == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the parameterless Open, this also wakes the device and refreshes the version and
        /// length mode; it returns false if the wake-up gets no answer.
        /// </summary>
        public static bool Open(string PortName)
        {
            try
            {
                if (Port.IsOpen == true)
                {
                    Port.Close();
                }
            }
            catch
            {
                ;
            }

            Port.BaudRate = 115200;
            Port.DataBits = 8;
            Port.StopBits = StopBits.One;
            Port.Parity = Parity.None;
            Port.PortName = PortName;

            try
            {
                Port.Open();
            }
            catch
            {
                ;
            }

            if (Port.IsOpen == true)
            {
                if (CKScan.WaitForWakeup() == false)
                    return false;

                CKScan.GetFWVersion();
                CKScan.bIs2byteLength = false;
                if (FWVersion[5] == (byte)'3')
                    CKScan.bIs2byteLength = true;

                return true;
            }
            else
                return false;
        }

        public static bool WaitForWakeup()
        {
            ptr = 0;
            bIsOnCommand = true;

            // Clears the first byte so a stale '@' from an earlier reply cannot count as the
            // answer.
            RxBuffer[0] = (byte)' ';
            // Up to 30 tries of 100 ms, roughly three seconds, before the device is reported as
            // not answering.
            for (int i = 0; i < 30; i++)
            {
                Port.Write("W");
                Thread.Sleep(100);
                if (RxBuffer[0] == (byte)'@')  // '@' is successful
                {
                    bIsOnCommand = false;
                    return true;
                }
            }

            bIsOnCommand = false;
            return false;
        }

        /// <summary>
        /// Returns true only when the reply ends in '@'; a reply ending in '!' or an empty reply
        /// gives false. If no byte arrives, the loop sleeps one second, finds ptr unchanged and
        /// exits.
        /// </summary>
        public static bool SendCommand(string command, bool bIsExternal)
        {
            int currLen;
            bool rVal=true;
            ptr = 0;
            bIsOnCommand = true;

            for (int i = 0; i < command.Length; i++)
            {
                // Characters go out one at a time with a 10 ms gap rather than as one write.
                Port.Write(command.Substring(i, 1));
                Thread.Sleep(10);
            }

            Thread.Sleep(100);

	        // Keeps waiting one second at a time while the reply is still growing; it stops early
	        // once the last byte is '@' or '!'.
	        do
            {                
                rVal=false;
                currLen = ptr;

                if (ptr > 0)
                {
                    if (RxBuffer[ptr - 1] == (byte)'@')
                    {		// '@' 0x40 is successful
                        rVal = true;
                        break;
                    }
                    else if (RxBuffer[ptr - 1] == (byte)'!')
                    {		// '!' 0x21 is failed
                        break;
                    }
                }

    	        Thread.Sleep(1000);
            } while (ptr != currLen);

            // Zero-terminates the reply; the handler's reserved byte keeps this index in range.
            RxBuffer[ptr] = 0;

            if (bIsExternal == true)
            {
                DoCallback(RxBuffer, ptr, true, cb);
                ptr = 0;
            }
            bIsOnCommand = false;
            return rVal;
	    }

        /// <summary>
        /// Unlike SendCommand, it ignores '@' and '!' and only waits until a full second passes
        /// with no new bytes, which suits the long 'P' download.
        /// </summary>
        public static bool SendCommandEx(string command, bool bIsExternal)
        {
            int currLen;
            bool rVal = true;
            ptr = 0;
            bIsOnCommand = true;

            for (int i = 0; i < command.Length; i++)
            {
                Port.Write(command.Substring(i, 1));
                Thread.Sleep(10);
            }

            //modify transmitting command								2012/01/04
            do
            {

                rVal = false;
                currLen = ptr;

                Thread.Sleep(1000);
            } while (ptr != currLen);

            RxBuffer[ptr] = 0;

            if (bIsExternal == true)
            {
                byte[] buf = new byte[1000];
                int i, j;

                // Example: 2500 bytes give two 1000-byte callbacks without a line feed, then 500
                // bytes with one; 2000 bytes end with a zero-length call that carries the line
                // feed.
                for (i = 0; i < (ptr / 1000); i++)
                {
                    for (j = 0; j < 1000; j++)
                    {
                        buf[j] = RxBuffer[i * 1000 + j];
                    }
                    DoCallback(buf, 1000, false, cb);
                }

                for (j = 0; j < (ptr % 1000); j++)
                {
                    buf[j] = RxBuffer[i * 1000 + j];
                }
                DoCallback(buf, j, true, cb);
                ptr = 0;
            }

            bIsOnCommand = false;
            return rVal;
        }

        /// <summary>
        /// Expects exactly four big-endian bytes plus the terminator, e.g. 00 00 01 2C then '@'
        /// gives 300; any other reply gives 0.
        /// </summary>
        public static int SendCommand_GetLongHexNumber(string command)
        {
            ptr = 0;
            if (SendCommand(command, false) == true)
            {
                if (ptr == 5)	// 4bytes hex + terminator
                {
                    // A first byte of 0x80 or more wraps to a negative int under default unchecked
                    // arithmetic; callers that cast to uint get the original bits back.
                    return RxBuffer[0] * 0x1000000 + RxBuffer[1] * 0x10000 + RxBuffer[2] * 0x100 + RxBuffer[3];
                }
            }
            return 0;
        }

        public static void SendCommand_GetTwoLongHexNumber(string command)
        {
            ptr = 0;
            if (SendCommand(command, false) == true)
            {
                // Two big-endian dwords in sequence, then the terminator.
                if (ptr == 9)	// 2*4bytes hex + terminator
                {
                    FirstDword = (uint)(RxBuffer[0] * 0x1000000 + RxBuffer[1] * 0x10000 + RxBuffer[2] * 0x100 + RxBuffer[3]);
                    SecondDword = (uint)(RxBuffer[4] * 0x1000000 + RxBuffer[5] * 0x10000 + RxBuffer[6] * 0x100 + RxBuffer[7]);
                }
            }
        }

        /// <summary>
        /// Returns the raw first reply byte, not a parsed digit.
        /// </summary>
        public static int SendCommand_GetOneByteAsciiNumber(string command)
        {
            ptr = 0;
            if (SendCommand(command, false) == true)
            {
                return RxBuffer[0];
            }
            return 0;
        }

        // return length of barcode data
        public static int MakeOneBarcodeData(int offset)
        {
            int i;

            // Guards against a bad slot index and against reading a header past the end of the
            // buffer.
            if (BarIndex < 0 || BarIndex >= Barcode.Length || offset < 0 || offset + 3 > RxBuffer.Length)
                return 0;

            // In the one-byte layout the stored length does not count the length byte, so adding
            // one gives the whole record size. Example: a stored 15 gives 16, which is 1 length +
            // 1 type + 10 data + 4 timestamp.
            int length = RxBuffer[offset] + 1;  // add Type

            int offsetDataValue = offset + 2;	// type + length
            // The low six bits hold the type; 20 and 21 are folded to 10 and 11, but only for the
            // one-byte layout, because the two-byte branch overwrites the type.
            Barcode[BarIndex].type = (byte)(RxBuffer[offset + 1] & 0x3F);
            if (Barcode[BarIndex].type == 20)
                Barcode[BarIndex].type = 10;

            if (Barcode[BarIndex].type == 21)
                Barcode[BarIndex].type = 11;


            if (bIs2byteLength)
            {
                // In the two-byte layout the big-endian length already covers the whole record,
                // e.g. 00 11 gives 17 bytes: 2 length + 1 type + 10 data + 4 timestamp.
                length = (RxBuffer[offset] << 8) + RxBuffer[offset + 1];
                offsetDataValue = offset + 3;	// 2byte-length + type
                Barcode[BarIndex].type = (byte)(RxBuffer[offset + 2] & 0x3F);
            }

            // A type byte of 0xFF returns the size so the caller can skip the record, but nothing
            // is copied and BarIndex is not advanced.
            if (RxBuffer[offsetDataValue-1] == 255)		// 2012/03/28				for bug fixed -App crush when reading 0xFF41 to 0xFF46 data
                return length;

            if (length < 2 || offset + length > RxBuffer.Length)
                return 0;

            Barcode[BarIndex].bIsNormalData = true;
            Barcode[BarIndex].bIsCompliant = true;
            Barcode[BarIndex].qty = 0;
            // An optional trailer of 0xFF and a quantity byte; the quantity's low seven bits are
            // stored, and its top bit marks the record as not compliant.
            if (RxBuffer[offset + length - 2] == 0xFF)
            {
                Barcode[BarIndex].bIsNormalData = false;
                Barcode[BarIndex].qty = (byte)(RxBuffer[offset + length - 1] & 0x7F);
                if ((RxBuffer[offset + length - 1] & 0x80) == 0x80)
                {
                    Barcode[BarIndex].bIsCompliant = false;
                }
            }

            // The data length is what remains after the length byte, type and timestamp, and after
            // the two trailer bytes when they are present.
            Barcode[BarIndex].count = (ushort)(Barcode[BarIndex].bIsNormalData ? (length - 1
                                             - 5 				// 1byte Type + 4bytes Timestamp
                                             ) : (length - 1
                                                  - 5 			// 1byte Type + 4bytes Timestamp
                                                  - 2 			// 2bytes are 0xFF
                                             ));
            // The second length byte takes one more byte out of the data.
            if (bIs2byteLength)
                Barcode[BarIndex].count--;

            // Requiring count below value.Length leaves room for the zero written after the data.
            if (Barcode[BarIndex].count >= Barcode[BarIndex].value.Length
                || offsetDataValue + Barcode[BarIndex].count + 4 > RxBuffer.Length)
                return 0;

            for (i = 0; i < Barcode[BarIndex].count; i++)
            {
                Barcode[BarIndex].value[i] = RxBuffer[offsetDataValue + i];
            }
            Barcode[BarIndex].value[i] = 0;

            // copy 4bytes Timestamp
            for (int j = 0; j < 4; j++)
            {
                // The timestamp comes right after the data bytes, with i carrying on from the data
                // copy.
                Barcode[BarIndex].timestamp[j] = RxBuffer[offsetDataValue + i];
                i++;
            }

            BarIndex++;

            return length;
        }

        // return int : number of barcode to return
        public static int BurstSync()
        {
            // Asks the device with "N" for its stored count, clamped to the number of slots.
            int NumberOfBarcode = GetTotalSavedBarcode();
            if (NumberOfBarcode <= 0)				// no barcode
                return 0;
            if (NumberOfBarcode > Barcode.Length)
                NumberOfBarcode = Barcode.Length;

            // The reply is gathered with SendCommandEx, so everything is in RxBuffer before
            // parsing starts.
            SendCommandEx("P", false);

            // Skips the three echo characters ':P:' before the first record.
            int offset = 3; // ':P:'
            BarIndex = 0;
            // Stops at the count or at the first record that cannot be parsed; the value returned
            // is the clamped count, not the number of slots filled.
            while (BarIndex < NumberOfBarcode)
            {
                int recordLength = MakeOneBarcodeData(offset);
                if (recordLength <= 0)
                    break;
                offset += recordLength;
            }
            ptr = 0;
            return NumberOfBarcode;
        }

        // index : from 0 to 0x1FF
        public static bool SingleSync(int index)
        {
            string command = "p";
            command += Convert.ToString(index, 16);
            command += "#";

            SendCommand(command, false);

            // never check error or correct because there is no method.
            BarIndex = index;
            // The reply is parsed four bytes in, past the "#:p:" prefix.
            MakeOneBarcodeData(3 + 1);		// #:p: surposed to fix bug(showing "N" even though having correct data)	2012/03/28
            ptr = 0;
            bIsOnCommand = false;

            return true;
        }

        public static void KDC_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads are clamped so one byte past ptr always stays free for the zero terminator;
            // bytes beyond that space are left unread in the port.
            int length = Port.BytesToRead;
            if (length > RxBuffer.Length - 1 - ptr)
                length = RxBuffer.Length - 1 - ptr;
            if (length > 0)
                ptr += Port.Read(RxBuffer, ptr, length);
            RxBuffer[ptr] = 0;

            // Data that arrives outside a command, such as unsolicited scans, goes to cb at once,
            // so cb must be assigned before then; DoCallback invokes it without a null check.
            if (bIsOnCommand == false)
            {
                DoCallback(RxBuffer, ptr, true, cb);
                ptr = 0;
            }
        }

        public static int GetTotalSavedBarcode()
        {
            return CKScan.SendCommand_GetLongHexNumber("N");
        }

        public static void GetFWVersion()
        {
            if (CKScan.SendCommand("V", false) == true)
            {
                for (int i = 0; i < ptr && i < CKScan.FWVersion.Length; i++)
                {
                    CKScan.FWVersion[i] = RxBuffer[i];
                }
            }
            ptr = 0;
        }

        public static void GetSerialNumber()
        {
            if (CKScan.SendCommand("M", false) == true)
            {
                // Copies one byte less than received so the trailing '@' is not stored, up to ten
                // bytes.
                for (int i = 0; i < ptr - 1 && i < CKScan.SerialNumber.Length; i++)
                {
                    CKScan.SerialNumber[i] = RxBuffer[i];
                }
            }
            ptr = 0;
        }

        public static uint GetSymbols()
        {
            return (uint)SendCommand_GetLongHexNumber("s");
        }

        public static bool SetSymbols(uint symbol)
        {
            #region
            command = "S";
            // Values are sent as lowercase hex and closed by '#', e.g. 0x1F gives "S1f#".
            command += Convert.ToString(symbol, 16);
            command += "#";
            #endregion
            return SendCommand(command, false);
        }

        public static void GetSymbols300()
        {
            SendCommand_GetTwoLongHexNumber("s");
        }

        public static bool SetSymbols300()
        {
            #region
            // Each dword is closed by its own '#', e.g. 0x1F and 0 give "S1f#0#".
            command = "S";
            command += Convert.ToString(FirstDword, 16);
            command += "#";
            command += Convert.ToString(SecondDword, 16);
            command += "#";
            #endregion
            return SendCommand(command, false);
        }

        public static uint GetScanOption()
        {
            return (uint)SendCommand_GetLongHexNumber("o");
        }

        public static bool SetScanOption(uint option)
        {
            #region
            command = "O";
            command += Convert.ToString(option, 16);
            command += "#";
            #endregion
            return SendCommand(command, false);
        }

        public static void GetSymbolOption300()
        {
            SendCommand_GetTwoLongHexNumber("o");
        }

        public static bool SetSymbolOption300()
        {
            #region
            command = "O";
            command += Convert.ToString(FirstDword, 16);
            command += "#";
            command += Convert.ToString(SecondDword, 16);
            command += "#";
            #endregion
            return SendCommand(command, false);
        }

        public static byte GetSecurityLevel()
        {
            // The cast keeps only the low eight bits of the parsed reply.
            return (byte)SendCommand_GetLongHexNumber("z");
        }

        public static bool SetSecurityLevel(byte value)
        {
            #region
            command = "Z";
            command += Convert.ToString(value, 16);
            command += "#";
            #endregion
            return SendCommand(command, false);
        }

        public static byte GetMinBarcodeLength()
        {
            return (byte)SendCommand_GetLongHexNumber("l");
        }

        public static bool SetMinBarcodeLength(byte value)
        {
            #region
            command = "L";
            command += Convert.ToString(value, 16);
            command += "#";
            #endregion
            return SendCommand(command, false);
        }

        public static byte GetReadingTimeout()
        {
            // The device value is in milliseconds and is truncated to whole seconds, e.g. 3000
            // gives 3.
            return (byte)(SendCommand_GetLongHexNumber("t") / 1000);
        }

        public static bool SetReadingTimeout(byte value)
        {
            int time = value * 1000;

            // Zero seconds is sent as 500 ms, so reading it back gives 500/1000 = 0.
            if (time == 0)
                time = 500;

            #region
            command = "T";
            // Example: 3 seconds becomes 3000 ms and is sent as "Tbb8#".
            command += Convert.ToString(time, 16);
            command += "#";
            #endregion

            return SendCommand(command, false);
        }

        public static int GetBarcodeTerminator()
        {
            // Turns an ASCII digit reply into its number, e.g. '2' gives 2.
            return CKScan.SendCommand_GetOneByteAsciiNumber("GTG") - '0';
        }

        public static bool SetBarcodeTerminator(int index)
        {
            #region
            command = "GTS";
            // The index is sent as a single ASCII digit, e.g. 2 gives "GTS2#".
            command += Convert.ToChar(index + '0');
            command += "#";
            #endregion
            return SendCommand(command, false);
        }

    }
}
