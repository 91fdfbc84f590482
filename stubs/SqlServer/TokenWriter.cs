// Stand-in for SQL Server, used by the agent's tests and for development (not a database server).
// Builds the body of a TDS reply message: tokens with little-endian numbers and UTF-16 strings.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Appends each token to one growing in-memory buffer. Callers write the tokens of a reply in
    /// order, take the bytes with ToArray, and call Clear before reusing the writer. The token
    /// methods compute their length fields from the character counts of their strings, then write
    /// the fields through the same primitive writers.
    /// </summary>
    internal sealed class TokenWriter
    {
        public const byte TokenDone = 0xFD;
        public const byte TokenDoneProc = 0xFE;
        public const byte TokenDoneInProc = 0xFF;

        public const ushort DoneFinal = 0x00;
        public const ushort DoneMore = 0x01;
        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;
        public const ushort DoneAttention = 0x20;

        public const ushort CommandSelect = 0xC1;
        public const ushort CommandOther = 0xC3;

        // Collation SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its flags, sort id 52.
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream buffer = new MemoryStream();

        public int Length
        {
            get { return (int)this.buffer.Length; }
        }

        public void Clear()
        {
            this.buffer.SetLength(0);
        }

        public byte[] ToArray()
        {
            return this.buffer.ToArray();
        }

        public void Byte(int value)
        {
            this.buffer.WriteByte((byte)value);
        }

        public void Bytes(byte[] value)
        {
            this.buffer.Write(value, 0, value.Length);
        }

        public void UInt16(int value)
        {
            Span<byte> span = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)value);
            this.buffer.Write(span);
        }

        public void Int32(int value)
        {
            Span<byte> span = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(span, value);
            this.buffer.Write(span);
        }

        public void Int64(long value)
        {
            Span<byte> span = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(span, value);
            this.buffer.Write(span);
        }

        public void Double(double value)
        {
            this.Int64(BitConverter.DoubleToInt64Bits(value));
        }

        public void Utf16(string value)
        {
            this.Bytes(Encoding.Unicode.GetBytes(value));
        }

        // B_VARCHAR: length in characters as one byte, then UTF-16.
        public void BVarChar(string value)
        {
            if (value.Length > 255)
            {
                value = value.Substring(0, 255);
            }

            this.Byte(value.Length);
            this.Utf16(value);
        }

        // US_VARCHAR: length in characters as two bytes, then UTF-16.
        public void UsVarChar(string value)
        {
            if (value.Length > 65535)
            {
                value = value.Substring(0, 65535);
            }

            this.UInt16(value.Length);
            this.Utf16(value);
        }

        // A partly length-prefixed value (the wire form of the max types): total length, one chunk, terminator.
        public void Plp(byte[] value)
        {
            if (value == null)
            {
                this.Int64(-1);
                return;
            }

            this.Int64(value.Length);
            if (value.Length > 0)
            {
                this.Int32(value.Length);
                this.Bytes(value);
            }

            this.Int32(0);
        }

        public void Done(byte token, ushort status, ushort command, long rowCount)
        {
            this.Byte(token);
            this.UInt16(status);
            this.UInt16(command);
            this.Int64(rowCount);
        }

        public void Error(int number, byte state, byte severity, string message, string procedure)
        {
            // A real SQL Server reports its own server name and the line where the error arose.
            // This stub always sends the name localhost and line number 1.
            const string serverName = "localhost";
            if (message.Length > 4000)
            {
                message = message.Substring(0, 4000);
            }

            procedure = procedure ?? string.Empty;
            this.Byte(0xAA);
            this.UInt16(4 + 1 + 1 + 2 + (2 * message.Length) + 1 + (2 * serverName.Length) + 1 + (2 * Math.Min(procedure.Length, 255)) + 4);
            this.Int32(number);
            this.Byte(state);
            this.Byte(severity);
            this.UsVarChar(message);
            this.BVarChar(serverName);
            this.BVarChar(procedure);
            this.Int32(1);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            this.Byte(0xE3);
            this.UInt16(1 + 1 + (2 * newValue.Length) + 1 + (2 * oldValue.Length));
            this.Byte(type);
            this.BVarChar(newValue);
            this.BVarChar(oldValue);
        }

        public void EnvChangeBinary(byte type, byte[] newValue, byte[] oldValue)
        {
            this.Byte(0xE3);
            this.UInt16(1 + 1 + newValue.Length + 1 + oldValue.Length);
            this.Byte(type);
            this.Byte(newValue.Length);
            this.Bytes(newValue);
            this.Byte(oldValue.Length);
            this.Bytes(oldValue);
        }

        public void LoginAck(string programName)
        {
            this.Byte(0xAD);
            this.UInt16(1 + 4 + 1 + (2 * programName.Length) + 4);
            this.Byte(1);

            // TDS 7.4, written high byte first as the protocol wants here.
            this.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            this.BVarChar(programName);

            // Program version 16.0.1000.
            this.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
        }

        public void ReturnStatus(int value)
        {
            this.Byte(0x79);
            this.Int32(value);
        }
    }
}
