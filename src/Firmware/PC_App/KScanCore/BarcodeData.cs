/*
 * Holds one stored scan record that CKScan.MakeOneBarcodeData fills: type, data bytes and their
 * count, quantity flags, and a four-byte timestamp.
 */
namespace KScan
{
    public class BarcodeData
    {
        public byte type;
        public ushort count;
        public byte qty;
        public byte step;
        public bool bIsNormalData;
        public bool bIsCompliant;
        public byte[] value = new byte[2068];
        public byte[] timestamp = new byte[4];
    }
}
