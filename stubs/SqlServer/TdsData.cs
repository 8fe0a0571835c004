// Stand-in for SQL Server: reading and writing the TDS data types that the converter's values take.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Writes TDS tokens into an in-memory buffer for a session to send, and TdsReader parses typed
    /// values out of a received message by moving its Position forward.
    /// </summary>
    public class TdsWriter
    {
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        /// <summary>
        /// SQL_Latin1_General_CP1_CI_AS: every text column and the login's default.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private MemoryStream buffer = new MemoryStream();

        public byte[] ToArray()
        {
            return this.buffer.ToArray();
        }

        public void Clear()
        {
            this.buffer = new MemoryStream();
        }

        public void Byte(byte value)
        {
            this.buffer.WriteByte(value);
        }

        public void Bytes(params byte[] values)
        {
            this.buffer.Write(values, 0, values.Length);
        }

        public void UShort(ushort value)
        {
            this.Bytes(BitConverter.GetBytes(value));
        }

        public void Int(int value)
        {
            this.Bytes(BitConverter.GetBytes(value));
        }

        public void Long(long value)
        {
            this.Bytes(BitConverter.GetBytes(value));
        }

        public void BVarChar(string value)
        {
            this.Byte((byte)value.Length);
            this.Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            this.Byte(0xE3);
            this.UShort((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            this.Byte(type);
            this.BVarChar(newValue);
            this.BVarChar(oldValue);
        }

        public void Done(byte token, ushort status, ushort command, long rowCount)
        {
            this.Byte(token);
            this.UShort(status);
            this.UShort(command);
            this.Long(rowCount);
        }

        public void Error(int number, byte severity, string message)
        {
            const string server = "STANDIN";
            this.Byte(0xAA);
            this.UShort((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            this.Int(number);
            this.Byte(1);
            this.Byte(severity);
            this.UShort((ushort)message.Length);
            this.Bytes(Encoding.Unicode.GetBytes(message));
            this.BVarChar(server);
            this.BVarChar(string.Empty);
            this.Int(1);
        }

        public void ColumnMetadata(IList<Column> columns)
        {
            this.Byte(0x81);
            this.UShort((ushort)columns.Count);
            foreach (var column in columns)
            {
                // The user type is always 0 here, and every column gets the same flags, whereas
                // SQL Server sends each column's real nullability and updatability.
                this.Int(0);
                // Nullable, read/write.
                this.UShort(0x0005);
                switch (column.Type)
                {
                    case ColumnType.Int:
                        this.Bytes(0x26, 4);
                        break;
                    case ColumnType.BigInt:
                        this.Bytes(0x26, 8);
                        break;
                    case ColumnType.Float:
                        this.Bytes(0x6D, 8);
                        break;
                    case ColumnType.Decimal:
                        // Decimal columns always declare length 17, whatever their precision; SQL
                        // Server sends 5, 9 or 13 for lower precisions.
                        this.Bytes(0x6A, 17, column.Precision, column.Scale);
                        break;
                    case ColumnType.Bit:
                        this.Bytes(0x68, 1);
                        break;
                    case ColumnType.DateTime:
                        this.Bytes(0x6F, 8);
                        break;
                    case ColumnType.Guid:
                        this.Bytes(0x24, 16);
                        break;
                    // Binary columns always go out as varbinary(max), and any other column, text
                    // included, as nvarchar(max), both sent as PLP; SQL Server describes each
                    // column with its declared type and length.
                    case ColumnType.VarBinary:
                        this.Bytes(0xA5, 0xFF, 0xFF);
                        break;
                    default:
                        this.Bytes(0xE7, 0xFF, 0xFF);
                        this.Bytes(Collation);
                        break;
                }

                this.BVarChar(column.Name);
            }
        }

        public void Row(IList<Column> columns, object[] values)
        {
            this.Byte(0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                object value = values[i];
                ColumnType type = columns[i].Type;
                if (value == null && type != ColumnType.NVarChar && type != ColumnType.VarBinary)
                {
                    this.Byte(0);
                    continue;
                }

                switch (type)
                {
                    case ColumnType.Int:
                        this.Byte(4);
                        this.Int((int)value);
                        break;
                    case ColumnType.BigInt:
                        this.Byte(8);
                        this.Long((long)value);
                        break;
                    case ColumnType.Float:
                        this.Byte(8);
                        this.Bytes(BitConverter.GetBytes((double)value));
                        break;
                    case ColumnType.Decimal:
                        this.Decimal((decimal)value, columns[i].Scale);
                        break;
                    case ColumnType.Bit:
                        this.Bytes(1, (byte)((bool)value ? 1 : 0));
                        break;
                    case ColumnType.DateTime:
                        var dateTime = (DateTime)value;
                        this.Byte(8);
                        this.Int((dateTime.Date - SqlEpoch).Days);
                        this.Int((int)Math.Round(dateTime.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                        break;
                    case ColumnType.Guid:
                        this.Byte(16);
                        this.Bytes(((Guid)value).ToByteArray());
                        break;
                    default:
                        this.PartiallyLengthPrefixed(value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes((string)value));
                        break;
                }
            }
        }

        /// <summary>
        /// Length 17: a sign byte and a 16-byte little-endian magnitude scaled by the column's scale.
        /// </summary>
        private void Decimal(decimal value, byte scale)
        {
            int[] bits = decimal.GetBits(decimal.Round(value, scale));
            var magnitude = new BigInteger(ToBytes(bits));
            magnitude *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
            var bytes = new byte[16];
            byte[] raw = magnitude.ToByteArray();
            Array.Copy(raw, bytes, Math.Min(raw.Length, 16));
            this.Byte(17);
            this.Byte((byte)(value < 0 ? 0 : 1));
            this.Bytes(bytes);
        }

        private static byte[] ToBytes(int[] bits)
        {
            var bytes = new byte[13];
            Buffer.BlockCopy(bits, 0, bytes, 0, 12);
            return bytes;
        }

        /// <summary>
        /// PLP: the total length (all ones for NULL), one chunk and a zero terminator.
        /// </summary>
        private void PartiallyLengthPrefixed(byte[] data)
        {
            if (data == null)
            {
                this.Long(-1);
                return;
            }

            this.Long(data.Length);
            if (data.Length > 0)
            {
                this.Int(data.Length);
                this.Bytes(data);
            }

            this.Int(0);
        }
    }

    public class TdsReader
    {
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        private readonly byte[] data;

        public class TypeInfoData
        {
            public byte Type;
            public int Length;
            public byte Scale;
            public bool Plp;
        }

        public TdsReader(byte[] data)
        {
            this.data = data;
        }

        public int Position { get; set; }

        public byte Byte()
        {
            return this.data[this.Position++];
        }

        public byte[] Bytes(int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(this.data, this.Position, result, 0, count);
            this.Position += count;
            return result;
        }

        public ushort UShort()
        {
            this.Position += 2;
            return BitConverter.ToUInt16(this.data, this.Position - 2);
        }

        public uint UInt()
        {
            this.Position += 4;
            return BitConverter.ToUInt32(this.data, this.Position - 4);
        }

        public string Chars(int count)
        {
            return Encoding.Unicode.GetString(this.Bytes(count * 2));
        }

        public TypeInfoData TypeInfo()
        {
            var info = new TypeInfoData { Type = this.Byte() };
            switch (info.Type)
            {
                case 0x30: case 0x32: info.Length = 1; break;
                case 0x34: info.Length = 2; break;
                case 0x38: case 0x3A: case 0x3B: case 0x7A: info.Length = 4; break;
                case 0x3C: case 0x3D: case 0x3E: case 0x7F: info.Length = 8; break;
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                    info.Length = this.Byte();
                    break;
                case 0x6A: case 0x6C:
                    info.Length = this.Byte();
                    this.Byte();
                    info.Scale = this.Byte();
                    break;
                case 0xA5: case 0xAD:
                    info.Length = this.UShort();
                    info.Plp = info.Length == 0xFFFF;
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    info.Length = this.UShort();
                    info.Plp = info.Length == 0xFFFF;
                    this.Bytes(5);
                    break;
                default:
                    // Types not listed, such as date, time, datetime2 or xml, give error 8009
                    // here, while SQL Server accepts them.
                    throw new SqlErrorException(8009, "The stand-in does not take TDS type 0x" + info.Type.ToString("X2") + ".");
            }

            return info;
        }

        public object Value(TypeInfoData info)
        {
            byte[] bytes;
            switch (info.Type)
            {
                case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    bytes = info.Plp ? this.PartiallyLengthPrefixed() : this.UShortPrefixed();
                    if (bytes == null || info.Type == 0xA5 || info.Type == 0xAD)
                        return bytes;
                    // Varchar values are read as Latin-1 whatever collation came with them, since
                    // TypeInfo skips the collation bytes; SQL Server uses the code page of the
                    // collation.
                    return info.Type == 0xE7 || info.Type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x6A: case 0x6C:
                    int length = this.Byte();
                    if (length == 0)
                        return null;
                    bytes = this.Bytes(length);
                    break;
                default:
                    bytes = this.Bytes(info.Length);
                    break;
            }

            switch (info.Type)
            {
                case 0x24:
                    return new Guid(bytes);
                case 0x30:
                    return (int)bytes[0];
                case 0x32: case 0x68:
                    return bytes[0] != 0;
                case 0x3B:
                    return (double)BitConverter.ToSingle(bytes, 0);
                case 0x3E:
                    return BitConverter.ToDouble(bytes, 0);
                case 0x6D:
                    return bytes.Length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                case 0x3C: case 0x7A: case 0x6E:
                    long money = bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : ((long)BitConverter.ToInt32(bytes, 0) << 32) | BitConverter.ToUInt32(bytes, 4);
                    return money / 10000m;
                case 0x3A: case 0x3D: case 0x6F:
                    if (bytes.Length == 4)
                        return SqlEpoch.AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2));
                    return SqlEpoch.AddDays(BitConverter.ToInt32(bytes, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(bytes, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case 0x6A: case 0x6C:
                    var magnitude = new BigInteger(bytes.Skip(1).Concat(new byte[] { 0 }).ToArray());
                    decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, info.Scale);
                    return bytes[0] == 0 ? -value : value;
                default:
                    return bytes.Length == 1 ? bytes[0] : bytes.Length == 2 ? BitConverter.ToInt16(bytes, 0) :
                        bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : (object)BitConverter.ToInt64(bytes, 0);
            }
        }

        private byte[] UShortPrefixed()
        {
            ushort length = this.UShort();
            return length == 0xFFFF ? null : this.Bytes(length);
        }

        private byte[] PartiallyLengthPrefixed()
        {
            ulong total = BitConverter.ToUInt64(this.Bytes(8), 0);
            if (total == ulong.MaxValue)
                return null;
            var result = new MemoryStream();
            uint chunk;
            while ((chunk = this.UInt()) != 0)
                result.Write(this.Bytes((int)chunk), 0, (int)chunk);
            return result.ToArray();
        }
    }
}
