// Stand-in for SQL Server: TDS packet framing (messages of one or more packets) and the token writer.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>One client message: its packet type, the header status of its first packet and its payload.</summary>
    internal sealed class TdsMessage
    {
        public byte Type;
        public byte Status;
        public byte[] Payload;
    }

    internal static class PacketType
    {
        public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        public const byte StatusEom = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;
    }

    /// <summary>Reads client messages from the socket and sends replies cut into packets.</summary>
    internal sealed class TdsStream
    {
        private readonly NetworkStream stream;
        public int PacketSize = 4096;

        public TdsStream(NetworkStream stream)
        {
            this.stream = stream;
        }

        /// <summary>The next whole message, or null when the client has closed the connection.</summary>
        public TdsMessage ReadMessage()
        {
            var header = new byte[8];
            var payload = new MemoryStream();
            TdsMessage message = null;
            while (true)
            {
                if (!ReadExactly(header, 8))
                    return null;
                int length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadExactly(body, body.Length))
                    return null;
                if (message == null)
                    message = new TdsMessage { Type = header[0], Status = header[1] };
                payload.Write(body, 0, body.Length);
                if ((header[1] & PacketType.StatusEom) != 0)
                    break;
            }
            message.Payload = payload.ToArray();
            return message;
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends data as one reply message.</summary>
        public void Send(byte[] data)
        {
            int chunk = PacketSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                bool last = offset + n >= data.Length;
                var packet = new byte[n + 8];
                packet[0] = PacketType.Reply;
                packet[1] = last ? PacketType.StatusEom : (byte)0;
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Header bytes 4 and 5, which carry the SPID, stay zero in every reply from this
                // stub, unlike SQL Server, which writes the connection's session ID there.
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
            stream.Flush();
        }
    }

    /// <summary>Builds the tokens of one reply.</summary>
    internal sealed class TokenWriter
    {
        public const byte ColMetadata = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF, Error = 0xAA,
            EnvChange = 0xE3, LoginAck = 0xAD, ReturnStatus = 0x79, ReturnValue = 0xAC;
        public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneErrorStatus = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;

        public TokenWriter()
        {
            writer = new BinaryWriter(buffer, Encoding.Unicode);
        }

        public BinaryWriter Writer { get { return writer; } }
        public long Length { get { return buffer.Length; } }
        public byte[] ToArray() { return buffer.ToArray(); }

        public void Byte(byte value) { writer.Write(value); }
        public void UShort(int value) { writer.Write((ushort)value); }
        public void Int(int value) { writer.Write(value); }
        public void Long(long value) { writer.Write(value); }
        public void Bytes(byte[] value) { writer.Write(value); }

        /// <summary>B_VARCHAR: a length in characters (one byte), then UCS-2.</summary>
        public void BVarChar(string value)
        {
            value = value ?? "";
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>US_VARCHAR: a length in characters (two bytes), then UCS-2.</summary>
        public void UsVarChar(string value)
        {
            value = value ?? "";
            writer.Write((ushort)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>A DONE token; command (CurCmd) 0xC1 is a SELECT, whose count SqlClient does not take as rows affected.</summary>
        public void WriteDone(byte token, ushort status, long rowCount, ushort command = 0xC1)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(rowCount);
        }

        public void WriteError(int number, string message, string procedure)
        {
            var body = new TokenWriter();
            body.Int(number);
            // Every error goes out with state 1, class (severity) 16, server name SqlServerStandIn
            // and line number 1, whatever the number and message; SQL Server sets state, class and
            // line from the error it raises and gives its own instance name.
            body.Byte(1);
            body.Byte(16);
            body.UsVarChar(message);
            body.BVarChar("SqlServerStandIn");
            body.BVarChar(procedure ?? "");
            body.Int(1);
            Byte(Error);
            UShort((int)body.Length);
            Bytes(body.ToArray());
        }

        /// <summary>ENVCHANGE with string values (database, language, packet size).</summary>
        public void WriteEnvChange(byte type, string newValue, string oldValue)
        {
            var body = new TokenWriter();
            body.Byte(type);
            body.BVarChar(newValue);
            body.BVarChar(oldValue);
            Byte(EnvChange);
            UShort((int)body.Length);
            Bytes(body.ToArray());
        }

        /// <summary>ENVCHANGE with binary values (collation, transaction descriptors).</summary>
        public void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            var body = new TokenWriter();
            body.Byte(type);
            body.Byte((byte)newValue.Length);
            body.Bytes(newValue);
            body.Byte((byte)oldValue.Length);
            body.Bytes(oldValue);
            Byte(EnvChange);
            UShort((int)body.Length);
            Bytes(body.ToArray());
        }
    }
}
