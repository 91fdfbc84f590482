// Stand-in for SQL Server, used by the agent's tests and for development (not a database server).
// Reads the body of a client message: SQL batch text, RPC calls with their typed parameters.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class RpcParameter
    {
        public string Name { get; set; }

        // null, long, double, string or byte[]: the forms SQLite stores.
        public object Value { get; set; }
    }

    internal sealed class RpcCall
    {
        public string ProcedureName { get; set; }

        public int ProcedureId { get; set; }

        public List<RpcParameter> Parameters { get; } = new List<RpcParameter>();
    }

    internal sealed class MessageReader
    {
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        private readonly byte[] data;
        private int position;

        public MessageReader(byte[] data)
        {
            this.data = data;
        }

        public bool AtEnd
        {
            get { return this.position >= this.data.Length; }
        }

        public int Position
        {
            get { return this.position; }
            set { this.position = value; }
        }

        public static string ReadSqlBatch(byte[] data)
        {
            MessageReader reader = new MessageReader(data);
            reader.SkipAllHeaders();
            return Encoding.Unicode.GetString(data, reader.position, data.Length - reader.position);
        }

        public static List<RpcCall> ReadRpcBatch(byte[] data)
        {
            MessageReader reader = new MessageReader(data);
            reader.SkipAllHeaders();
            List<RpcCall> calls = new List<RpcCall>();
            while (!reader.AtEnd)
            {
                RpcCall call = new RpcCall();
                int nameLength = reader.UInt16();
                if (nameLength == 0xFFFF)
                {
                    call.ProcedureId = reader.UInt16();
                }
                else
                {
                    call.ProcedureName = reader.Utf16(nameLength);
                }

                // The option flags of the call are read and ignored here, whereas SQL Server acts
                // on them, for example to recompile the procedure or to skip sending metadata.
                reader.UInt16();
                while (!reader.AtEnd && reader.Peek() != 0xFF && reader.Peek() != 0xFE && reader.Peek() != 0x80)
                {
                    RpcParameter parameter = new RpcParameter();
                    parameter.Name = reader.Utf16(reader.Byte());
                    // The status flags, which in SQL Server mark a parameter as output or as
                    // taking its default value, are read and ignored here, so every parameter is
                    // treated as a plain input value.
                    reader.Byte();
                    parameter.Value = reader.TypedValue();
                    call.Parameters.Add(parameter);
                }

                calls.Add(call);
                if (!reader.AtEnd)
                {
                    reader.Byte();
                }
            }

            return calls;
        }

        public void SkipAllHeaders()
        {
            if (this.data.Length >= 4)
            {
                int total = BinaryPrimitives.ReadInt32LittleEndian(this.data);
                if (total >= 4 && total <= this.data.Length)
                {
                    this.position = total;
                }
            }
        }

        public int Peek()
        {
            return this.data[this.position];
        }

        public int Byte()
        {
            this.Need(1);
            return this.data[this.position++];
        }

        public int UInt16()
        {
            this.Need(2);
            int value = BinaryPrimitives.ReadUInt16LittleEndian(this.data.AsSpan(this.position));
            this.position += 2;
            return value;
        }

        public int Int32()
        {
            this.Need(4);
            int value = BinaryPrimitives.ReadInt32LittleEndian(this.data.AsSpan(this.position));
            this.position += 4;
            return value;
        }

        public long Int64()
        {
            this.Need(8);
            long value = BinaryPrimitives.ReadInt64LittleEndian(this.data.AsSpan(this.position));
            this.position += 8;
            return value;
        }

        public byte[] Bytes(int count)
        {
            this.Need(count);
            byte[] value = new byte[count];
            Array.Copy(this.data, this.position, value, 0, count);
            this.position += count;
            return value;
        }

        public string Utf16(int characters)
        {
            this.Need(characters * 2);
            string value = Encoding.Unicode.GetString(this.data, this.position, characters * 2);
            this.position += characters * 2;
            return value;
        }

        // One parameter value: TYPE_INFO then the value, turned into what SQLite stores.
        public object TypedValue()
        {
            // Parameter types not listed below, such as money, date, time, datetime2,
            // datetimeoffset, xml or table-valued ones, throw NotSupportedException here, while
            // SQL Server accepts them.
            int type = this.Byte();
            switch (type)
            {
                case 0x1F: // NULLTYPE
                    return null;
                case 0x30: // INT1 (tinyint)
                    return (long)this.Byte();
                case 0x32: // BIT
                    return (long)(this.Byte() != 0 ? 1 : 0);
                case 0x34: // INT2
                    return (long)(short)this.UInt16();
                case 0x38: // INT4
                    return (long)this.Int32();
                case 0x7F: // INT8
                    return this.Int64();
                case 0x3B: // FLT4
                    return (double)BitConverter.Int32BitsToSingle(this.Int32());
                case 0x3E: // FLT8
                    return BitConverter.Int64BitsToDouble(this.Int64());
                case 0x3D: // DATETIME
                    return this.DateTimeValue(8);
                case 0x3A: // DATETIM4
                    return this.DateTimeValue(4);
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                case 0x24: // GUIDTYPE
                    this.Byte();
                    return this.NullableFixed(type, this.Byte());
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    this.Byte();
                    this.Byte();
                    int scale = this.Byte();
                    return this.DecimalValue(scale, this.Byte());
                }

                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    return this.VariableValue(type);
                case 0x63: // NTEXT
                case 0x23: // TEXT
                case 0x22: // IMAGE
                    return this.LongValue(type);
                default:
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Parameter type 0x{0:X2} is not supported by this stand-in.", type));
            }
        }

        private object NullableFixed(int type, int length)
        {
            if (length == 0)
            {
                return null;
            }

            switch (type)
            {
                case 0x26:
                    switch (length)
                    {
                        case 1:
                            return (long)this.Byte();
                        case 2:
                            return (long)(short)this.UInt16();
                        case 4:
                            return (long)this.Int32();
                        default:
                            return this.Int64();
                    }

                case 0x68:
                    return (long)(this.Byte() != 0 ? 1 : 0);
                case 0x6D:
                    return length == 4 ? BitConverter.Int32BitsToSingle(this.Int32()) : BitConverter.Int64BitsToDouble(this.Int64());
                case 0x6F:
                    return this.DateTimeValue(length);
                default:
                    return new Guid(this.Bytes(16)).ToString("D").ToUpperInvariant();
            }
        }

        // datetime: days since 1900-01-01 and 1/300 seconds; smalldatetime: days and minutes.
        private object DateTimeValue(int length)
        {
            DateTime value;
            if (length == 4)
            {
                int days = this.UInt16();
                int minutes = this.UInt16();
                value = SqlEpoch.AddDays(days).AddMinutes(minutes);
            }
            else
            {
                int days = this.Int32();
                long ticks = (uint)this.Int32();
                value = SqlEpoch.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
            }

            return value.ToString("yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);
        }

        private object DecimalValue(int scale, int length)
        {
            if (length == 0)
            {
                return null;
            }

            bool positive = this.Byte() == 1;
            BigInteger magnitude = new BigInteger(this.Bytes(length - 1), isUnsigned: true);
            if (!positive)
            {
                magnitude = -magnitude;
            }

            // The value becomes a double, so a decimal or numeric with more than about 15
            // significant digits loses precision, whereas SQL Server keeps up to 38 exact digits.
            return (double)magnitude / Math.Pow(10, scale);
        }

        private object VariableValue(int type)
        {
            int maxLength = this.UInt16();
            bool text = type != 0xA5 && type != 0xAD;
            if (text)
            {
                this.Bytes(5);
            }

            byte[] bytes;
            if (maxLength == 0xFFFF)
            {
                bytes = this.PlpBytes();
            }
            else
            {
                int length = this.UInt16();
                bytes = length == 0xFFFF ? null : this.Bytes(length);
            }

            return Decode(type, bytes);
        }

        private object LongValue(int type)
        {
            this.Int32();
            if (type != 0x22)
            {
                this.Bytes(5);
            }

            int length = this.Int32();
            return Decode(type, length == -1 ? null : this.Bytes(length));
        }

        private byte[] PlpBytes()
        {
            long total = this.Int64();
            if (total == -1)
            {
                return null;
            }

            List<byte> bytes = new List<byte>();
            while (true)
            {
                int chunk = this.Int32();
                if (chunk == 0)
                {
                    return bytes.ToArray();
                }

                bytes.AddRange(this.Bytes(chunk));
            }
        }

        private static object Decode(int type, byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            switch (type)
            {
                case 0xE7:
                case 0xEF:
                case 0x63:
                    return Encoding.Unicode.GetString(bytes);
                case 0xA7:
                case 0xAF:
                case 0x23:
                    // char, varchar and text are read as Latin-1 whatever collation was sent with
                    // them, whereas SQL Server decodes them by the code page of that collation.
                    return Encoding.Latin1.GetString(bytes);
                default:
                    return bytes;
            }
        }

        private void Need(int count)
        {
            if (count < 0 || this.position + count > this.data.Length)
            {
                throw new FormatException("The client message ended too early.");
            }
        }
    }
}
