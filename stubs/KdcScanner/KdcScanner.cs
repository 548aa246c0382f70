// Stand-in for the KDC barcode scanner, not the device: it answers the scanner's serial protocol
// (../shared/kdc-protocol.md, as CKScan sends and reads it) over a pseudo-terminal pair made by Debian's socat.
// Its version text, serial number, default settings, symbology type and timestamp packing are its own choices.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace KScan.Stubs
{
    public class KdcScanner : IDisposable
    {
        public const byte DefaultType = 1;

        public readonly string PortName;            // the end that CKScan.Open(name) is given
        private readonly bool bIsKdc300;
        private readonly Process socat;
        private readonly SerialPort line;
        private readonly List<byte[]> records = new List<byte[]>();
        private readonly Dictionary<char, uint[]> settings = new Dictionary<char, uint[]>();
        private char terminator = '0';

        public KdcScanner(string portName, bool bIsKdc300 = false)
        {
            PortName = portName;
            this.bIsKdc300 = bIsKdc300;
            string scannerEnd = portName + ".scanner";
            socat = Process.Start("socat", $"pty,raw,echo=0,link={scannerEnd} pty,raw,echo=0,link={portName}");
            for (int i = 0; i < 100 && !(File.Exists(scannerEnd) && File.Exists(portName)); i++)
                Thread.Sleep(50);

            int dwords = bIsKdc300 ? 2 : 1;         // symbol and option settings: two numbers on a KDC300
            settings['s'] = new uint[dwords];
            settings['o'] = new uint[dwords];
            settings['z'] = new uint[] { 1 };
            settings['l'] = new uint[] { 1 };
            settings['t'] = new uint[] { 3000 };

            line = new SerialPort(scannerEnd, 115200, Parity.None, 8, StopBits.One);
            line.Open();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        // The version text holds the model at index 5: '3' marks a KDC300.
        public string Version => bIsKdc300 ? "v1.0.3.00" : "v1.0.2.00";
        public string SerialNumber => bIsKdc300 ? "K300000001" : "K200000001";

        // A scan: kept as a record, and its text sent down the line at once when CKScan listens.
        public void Scan(string text, byte type = DefaultType, int qty = -1, bool bIsCompliant = true)
        {
            var body = new List<byte> { type };
            body.AddRange(Encoding.ASCII.GetBytes(text));
            body.AddRange(Number(Timestamp(DateTime.Now)));
            if (qty >= 0)
                body.AddRange(new byte[] { 0xFF, (byte)((qty & 0x7F) | (bIsCompliant ? 0 : 0x80)) });

            var record = new List<byte>();
            if (bIsKdc300)
                record.AddRange(new byte[] { (byte)((body.Count + 2) >> 8), (byte)(body.Count + 2) });
            else
                record.Add((byte)body.Count);
            record.AddRange(body);

            lock (records)
                records.Add(record.ToArray());
            if (IsPortInUse())
                Send(Encoding.ASCII.GetBytes(text));
        }

        // A pseudo-terminal keeps what is written while no program has it open, where a serial line does not:
        // a scan goes down the line only while a program other than socat has CKScan's end open.
        private bool IsPortInUse()
        {
            string end = new FileInfo(PortName).LinkTarget;
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (process != "/proc/" + socat.Id
                        && Directory.GetFiles(process + "/fd").Any(fd => new FileInfo(fd).LinkTarget == end))
                        return true;
                }
                catch (Exception)
                {
                    // not a process, one that has ended, or one that is not ours to read
                }
            }
            return false;
        }

        // year-2000 : 6 bits, month : 4, day : 5, hour : 5, minute : 6, second : 6.
        // The third byte never comes to 0xFF, so a record without quantity never looks like one with it.
        private static uint Timestamp(DateTime t)
        {
            return (uint)((t.Year - 2000) << 26 | t.Month << 22 | t.Day << 17 | t.Hour << 12 | t.Minute << 6 | t.Second);
        }

        private static byte[] Number(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private void Send(byte[] data)
        {
            lock (line)
                line.Write(data, 0, data.Length);
        }

        private void Listen()
        {
            string command = string.Empty;
            try
            {
                while (true)
                {
                    command += (char)line.ReadByte();
                    byte[] reply = Answer(command);
                    if (reply != null)
                    {
                        command = string.Empty;
                        Send(reply);
                    }
                }
            }
            catch (Exception)
            {
                // the line is closed
            }
        }

        // The reply to a whole command, or null while the command is not yet whole.
        private byte[] Answer(string cmd)
        {
            var ok = new byte[] { (byte)'@' };
            var refused = new byte[] { (byte)'!' };
            int hashes = cmd.Count(c => c == '#');
            string[] values = cmd.Substring(1).Split('#');

            switch (cmd[0])
            {
                case 'W':
                    return ok;
                case 'V':
                    return Encoding.ASCII.GetBytes(Version + "@");
                case 'M':
                    return Encoding.ASCII.GetBytes(SerialNumber + "@");
                case 'N':
                    lock (records)
                        return Number((uint)records.Count).Concat(ok).ToArray();
                case 'P':
                    lock (records)
                        return Encoding.ASCII.GetBytes(":P:").Concat(records.SelectMany(r => r)).ToArray();
                case 'p':
                    if (hashes < 1)
                        return null;
                    lock (records)
                    {
                        if (!uint.TryParse(values[0], NumberStyles.AllowHexSpecifier, null, out uint index) || index >= records.Count)
                            return refused;
                        return Encoding.ASCII.GetBytes("#:p:").Concat(records[(int)index]).Concat(ok).ToArray();
                    }
                case 's':
                case 'o':
                case 'z':
                case 'l':
                case 't':
                    return settings[cmd[0]].SelectMany(Number).Concat(ok).ToArray();
                case 'S':
                case 'O':
                case 'Z':
                case 'L':
                case 'T':
                    char setting = char.ToLower(cmd[0]);
                    if (hashes < settings[setting].Length)
                        return null;
                    var numbers = new uint[hashes];
                    for (int i = 0; i < hashes; i++)
                        if (!uint.TryParse(values[i], NumberStyles.AllowHexSpecifier, null, out numbers[i]))
                            return refused;
                    settings[setting] = numbers;
                    return ok;
                case 'G':
                    if ((cmd.Length < 3 && "GT".StartsWith(cmd)) || (cmd.StartsWith("GTS") && hashes < 1))
                        return null;
                    if (cmd == "GTG")
                        return new byte[] { (byte)terminator, (byte)'@' };
                    if (cmd.Length != 5 || !cmd.StartsWith("GTS") || !char.IsAsciiDigit(cmd[3]))
                        return refused;
                    terminator = cmd[3];
                    return ok;
                default:
                    return refused;
            }
        }

        public void Dispose()
        {
            line.Close();
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit();
            File.Delete(PortName);
            File.Delete(PortName + ".scanner");
        }

        // dotnet run --project stubs/KdcScanner -- PATH [--kdc300]: each line of input is one scan.
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: KdcScanner PATH [--kdc300]");
                return 2;
            }
            using (var scanner = new KdcScanner(args[0], args.Contains("--kdc300")))
            {
                Console.WriteLine($"KDC scanner stand-in ready on {scanner.PortName}; each line typed is a scan.");
                string text;
                while ((text = Console.ReadLine()) != null)
                    scanner.Scan(text);
            }
            return 0;
        }
    }
}
