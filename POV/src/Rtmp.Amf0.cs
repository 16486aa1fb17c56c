using System.Buffers.Binary;
using System.IO;

namespace POV;

// The writing half of Amf0: every value type that Read understands, except the date, which
// no command sends.
internal static partial class Amf0
{
    static void Write(Stream w, object? value)
    {
        switch (value)
        {
            case null: w.WriteByte(5); break;
            case bool b: w.WriteByte(1); w.WriteByte(b ? (byte)1 : (byte)0); break;
            case string s:
                // Strings past the 16-bit length go out as a long string (type 12).
                if (System.Text.Encoding.UTF8.GetByteCount(s) <= ushort.MaxValue) { w.WriteByte(2); WriteName(w, s); }
                else
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(s);
                    Span<byte> length = stackalloc byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(length, (uint)bytes.Length);
                    w.WriteByte(12); w.Write(length); w.Write(bytes);
                }
                break;
            case IDictionary<string, object?> obj:
                w.WriteByte(3);
                foreach (var (name, item) in obj) { WriteName(w, name); Write(w, item); }
                // The end marker: an empty name and type 9.
                w.WriteByte(0); w.WriteByte(0); w.WriteByte(9);
                break;
            case IList<object?> items:
            {
                Span<byte> count = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(count, (uint)items.Count);
                w.WriteByte(10); w.Write(count);
                foreach (var item in items) Write(w, item);
                break;
            }
            // Every number is an AMF0 double: ints, longs and uints alike.
            case IConvertible number when number.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal:
            {
                Span<byte> d = stackalloc byte[8];
                BinaryPrimitives.WriteDoubleBigEndian(d, number.ToDouble(System.Globalization.CultureInfo.InvariantCulture));
                w.WriteByte(0); w.Write(d);
                break;
            }
            default: throw new ArgumentException("AMF0 can't carry " + value.GetType().Name, nameof(value));
        }
    }
}
