// Stand-in for SQL Server: one client connection, from PRELOGIN and LOGIN7 to its batches, RPCs and transactions.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn
{
    internal sealed class TdsSession
    {
        private const byte EnvDatabase = 1, EnvPacketSize = 4, EnvCollation = 7, EnvBeginTran = 8, EnvCommitTran = 9, EnvRollbackTran = 10;
        private const ushort ProcIdExecuteSql = 10;

        private readonly TcpClient client;
        private readonly string mariaDbConnectionString;
        private TdsStream stream;
        private MariaDbSession db;
        private long transactionId;
        private byte[] transactionDescriptor = new byte[0];

        public TdsSession(TcpClient client, string mariaDbConnectionString)
        {
            this.client = client;
            this.mariaDbConnectionString = mariaDbConnectionString;
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    client.NoDelay = true;
                    stream = new TdsStream(client.GetStream());
                    TdsMessage message;
                    while ((message = stream.ReadMessage()) != null)
                        Handle(message);
                }
            }
            catch (Exception e)
            {
                if (!(e is System.IO.IOException || e is ObjectDisposedException || e is SocketException))
                    Console.Error.WriteLine("SqlServerStandIn: " + e);
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }
        }

        private void Handle(TdsMessage message)
        {
            var w = new TokenWriter();
            switch (message.Type)
            {
                case PacketType.PreLogin:
                    stream.Send(PreLoginAnswer());
                    return;
                case PacketType.Login7:
                    Login(message.Payload, w);
                    break;
                case PacketType.SqlBatch:
                    Reset(message);
                    var batch = new TdsReader(message.Payload);
                    batch.SkipAllHeaders();
                    db.Batch(Encoding.Unicode.GetString(message.Payload, batch.Position, message.Payload.Length - batch.Position), w);
                    break;
                case PacketType.Rpc:
                    Reset(message);
                    Rpc(message.Payload, w);
                    break;
                case PacketType.TransactionManager:
                    Reset(message);
                    Transaction(message.Payload, w);
                    break;
                case PacketType.Attention:
                    w.WriteDone(TokenWriter.Done, TokenWriter.DoneAttention, 0);
                    break;
                default:
                    w.WriteError(50000, "Unsupported request type " + message.Type, null);
                    w.WriteDone(TokenWriter.Done, TokenWriter.DoneErrorStatus, 0);
                    break;
            }
            stream.Send(w.ToArray());
        }

        /// <summary>VERSION, ENCRYPTION (not supported: the connection stays unencrypted), INSTOPT, THREADID, MARS (off).</summary>
        private static byte[] PreLoginAnswer()
        {
            var options = new List<KeyValuePair<byte, byte[]>>
            {
                new KeyValuePair<byte, byte[]>(0x00, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }),
                new KeyValuePair<byte, byte[]>(0x01, new byte[] { 0x02 }),
                new KeyValuePair<byte, byte[]>(0x02, new byte[] { 0x00 }),
                new KeyValuePair<byte, byte[]>(0x03, new byte[0]),
                new KeyValuePair<byte, byte[]>(0x04, new byte[] { 0x00 }),
            };
            var header = new List<byte>();
            var data = new List<byte>();
            int offset = options.Count * 5 + 1;
            foreach (var option in options)
            {
                header.Add(option.Key);
                header.Add((byte)((offset + data.Count) >> 8));
                header.Add((byte)(offset + data.Count));
                header.Add((byte)(option.Value.Length >> 8));
                header.Add((byte)option.Value.Length);
                data.AddRange(option.Value);
            }
            header.Add(0xFF);
            header.AddRange(data);
            return header.ToArray();
        }

        private void Login(byte[] login, TokenWriter w)
        {
            var r = new TdsReader(login);
            int packetSize = BitConverter.ToInt32(login, 8);
            string database = String(login, 68);

            var builder = new MySqlConnectionStringBuilder(mariaDbConnectionString);
            if (!string.IsNullOrEmpty(database))
                builder.Database = database;
            try
            {
                db = new MariaDbSession(builder.ConnectionString);
            }
            catch (Exception e)
            {
                w.WriteError(4060, string.Format("Cannot open database \"{0}\" requested by the login. {1}", builder.Database, e.Message), null);
                w.WriteDone(TokenWriter.Done, TokenWriter.DoneErrorStatus, 0);
                return;
            }

            w.WriteEnvChange(EnvDatabase, builder.Database, "master");
            w.WriteEnvChange(EnvCollation, TdsType.DefaultCollation, new byte[0]);
            if (packetSize >= 512 && packetSize <= 32767)
            {
                w.WriteEnvChange(EnvPacketSize, packetSize.ToString(), stream.PacketSize.ToString());
                stream.PacketSize = packetSize;
            }
            var ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 13, 0, 0x0F, 0xA1 });
            w.Byte(TokenWriter.LoginAck);
            w.UShort((int)ack.Length);
            w.Bytes(ack.ToArray());
            w.WriteDone(TokenWriter.Done, TokenWriter.DoneFinal, 0);
        }

        private static string String(byte[] login, int field)
        {
            int offset = BitConverter.ToUInt16(login, field);
            int chars = BitConverter.ToUInt16(login, field + 2);
            return Encoding.Unicode.GetString(login, offset, chars * 2);
        }

        /// <summary>A pooled connection handed to a new user: its open transaction is rolled back, its foreign keys checked again.</summary>
        private void Reset(TdsMessage message)
        {
            if ((message.Status & PacketType.StatusResetConnection) != 0)
                db.Rollback();
        }

        private void Rpc(byte[] payload, TokenWriter w)
        {
            var r = new TdsReader(payload);
            r.SkipAllHeaders();
            while (!r.AtEnd)
            {
                string name;
                ushort length = r.UShort();
                if (length == 0xFFFF)
                {
                    ushort id = r.UShort();
                    name = id == ProcIdExecuteSql ? "sp_executesql" : "sp_procid_" + id;
                }
                else
                    name = r.Unicode(length);
                r.UShort();
                var parameters = new List<RpcParameter>();
                while (!r.AtEnd && r.Peek() != 0x80 && r.Peek() != 0xFF && r.Peek() != 0xFE)
                {
                    var parameter = new RpcParameter { Name = r.BVarChar() };
                    parameter.IsOutput = (r.Byte() & 0x01) != 0;
                    parameter.Type = TdsType.Read(r);
                    parameter.Value = parameter.Type.ReadValue(r);
                    parameters.Add(parameter);
                }
                if (!r.AtEnd)
                    r.Byte();
                db.Rpc(name, parameters, w, !r.AtEnd);
            }
        }

        private void Transaction(byte[] payload, TokenWriter w)
        {
            var r = new TdsReader(payload);
            r.SkipAllHeaders();
            ushort request = r.UShort();
            try
            {
                switch (request)
                {
                    case 5:
                        db.Begin();
                        transactionDescriptor = BitConverter.GetBytes(++transactionId);
                        w.WriteEnvChange(EnvBeginTran, transactionDescriptor, new byte[0]);
                        break;
                    case 7:
                    case 8:
                        if (request == 7)
                            db.Commit();
                        else
                            db.Rollback();
                        w.WriteEnvChange(request == 7 ? EnvCommitTran : EnvRollbackTran, new byte[0], transactionDescriptor);
                        transactionDescriptor = new byte[0];
                        break;
                    default:
                        throw new NotSupportedException("Transaction request " + request + " is not supported.");
                }
                w.WriteDone(TokenWriter.Done, TokenWriter.DoneFinal, 0);
            }
            catch (Exception e)
            {
                w.WriteError(e is MySqlException ? ((MySqlException)e).Number : 50000, e.Message, null);
                w.WriteDone(TokenWriter.Done, TokenWriter.DoneErrorStatus, 0);
            }
        }
    }
}
