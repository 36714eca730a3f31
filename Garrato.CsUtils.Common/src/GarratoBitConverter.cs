/*
 * Reads and writes 16-, 32- and 64-bit integers and doubles in a fixed byte order chosen per
 * instance, independent of the machine's own order. The constructor is private, so Little and Big
 * are the only instances. Each method picks the BinaryPrimitives call that matches IsBigEndian.
 * Doubles travel as their 64-bit IEEE bit pattern through the Int64 methods.
 */
using System.Buffers.Binary;

namespace Garrato.CsUtils.Common
{
    public class GarratoBitConverter
    {
        public static readonly GarratoBitConverter Little = new GarratoBitConverter(false);
        public static readonly GarratoBitConverter Big = new GarratoBitConverter(true);

        public bool IsBigEndian { get; }
        
        
        /// <summary>
        /// Reads the first 2 bytes, and BinaryPrimitives throws if the span is shorter. For
        /// example, bytes 01 02 give 258 on Big and 513 on Little.
        /// </summary>
        public short ToInt16(System.ReadOnlySpan<byte> bufSpan) {
            return IsBigEndian ? 
                BinaryPrimitives.ReadInt16BigEndian(bufSpan) :
                BinaryPrimitives.ReadInt16LittleEndian(bufSpan);
        }
        
        public void Write(System.Span<byte> destination, short value) {
            if (IsBigEndian) {
                BinaryPrimitives.WriteInt16BigEndian(destination, value);
                return;
            }
            BinaryPrimitives.WriteInt16LittleEndian(destination, value);
        }
        

        public int ToInt32(System.ReadOnlySpan<byte> bufSpan) {
            return IsBigEndian ? 
                BinaryPrimitives.ReadInt32BigEndian(bufSpan) :
                BinaryPrimitives.ReadInt32LittleEndian(bufSpan);
        }
        
        public void Write(System.Span<byte> destination, int value) {
            if (IsBigEndian) {
                BinaryPrimitives.WriteInt32BigEndian(destination, value);
                return;
            }
            BinaryPrimitives.WriteInt32LittleEndian(destination, value);
        }

        public long ToInt64(System.ReadOnlySpan<byte> bufSpan) {
            return IsBigEndian ? 
                BinaryPrimitives.ReadInt64BigEndian(bufSpan) :
                BinaryPrimitives.ReadInt64LittleEndian(bufSpan);
        }
        
        public void Write(System.Span<byte> destination, long value) {
            if (IsBigEndian) {
                BinaryPrimitives.WriteInt64BigEndian(destination, value);
                return;
            }
            BinaryPrimitives.WriteInt64LittleEndian(destination, value);
        }

        public double ToDouble(System.ReadOnlySpan<byte> bufSpan)
        {
            var doubleValue = ToInt64(bufSpan);
            return System.BitConverter.Int64BitsToDouble(doubleValue);
        }

        public void Write(System.Span<byte> destination, double value)
        {
            long doubleAsLong = System.BitConverter.DoubleToInt64Bits(value);
            Write(destination, doubleAsLong);
        }

        private GarratoBitConverter(bool useBigEndian) => IsBigEndian = useBigEndian;
    }
}
