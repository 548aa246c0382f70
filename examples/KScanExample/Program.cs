// KScanExample: a caller's part. Reads what a KDC scanner holds, then writes its live scans.
// dotnet run --project examples/KScanExample -- [PORT]
using System;
using System.Text;
using KScan;

CKScan.Init();
// The callback gets each piece of text CKScan hands on, both live scans and command replies, and
// bAddLF says whether a line break should follow it.
CKScan.cb = (buffer, length, bAddLF) =>
{
    Console.Write(Encoding.ASCII.GetString(buffer, 0, length) + (bAddLF ? Environment.NewLine : ""));
};

// A port named on the command line skips the search, and a null result means that no port was
// found.
string port = args.Length > 0 ? args[0] : CKScan.FindPortName();
if (port == null)
{
    Console.WriteLine("No KDC scanner found on any serial port.");
    return 1;
}
if (!CKScan.Open(port))
{
    Console.WriteLine($"No KDC scanner answers on {port}.");
    return 1;
}

// GetSerialNumber fills CKScan.SerialNumber, while Open has already filled FWVersion, whose reply
// text ends in '@'.
CKScan.GetSerialNumber();
Console.WriteLine("Firmware version: " + Text(CKScan.FWVersion, CKScan.FWVersion.Length).TrimEnd('@'));
Console.WriteLine("Serial number: " + Text(CKScan.SerialNumber, CKScan.SerialNumber.Length));
Console.WriteLine("Stored barcodes: " + CKScan.GetTotalSavedBarcode());

// BurstSync returns how many stored records it placed in CKScan.Barcode.
int count = CKScan.BurstSync();
for (int i = 0; i < count; i++)
{
    BarcodeData barcode = CKScan.Barcode[i];
    // A quantity and its compliance flag are printed only for records that are not normal data.
    Console.WriteLine($"  type {barcode.type}: {Text(barcode.value, barcode.count)}"
        + (barcode.bIsNormalData ? "" : $" (quantity {barcode.qty}{(barcode.bIsCompliant ? "" : ", not compliant")})"));
}

Console.WriteLine("Waiting for scans; press Enter to stop.");
// Live scans keep reaching the callback on other threads while this thread blocks here.
Console.ReadLine();
CKScan.Close();
return 0;

// The text stops at the first NUL, so a whole fixed-size buffer can be passed with its full
// length.
static string Text(byte[] bytes, int length) => Encoding.ASCII.GetString(bytes, 0, length).Split('\0')[0];
