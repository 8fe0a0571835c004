// Stand-in for SQL Server: the wire side. One client connection speaking TDS 7.4 without encryption:
// PRELOGIN, LOGIN7, SQL batches, RPC sp_executesql and bulk load as SqlBulkCopy drives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one client connection by reading TDS messages from the socket and answering each with
    /// a tabular-result message, passing SQL text, sp_executesql calls and bulk rows to the Engine
    /// opened at login.
    /// </summary>
    public class TdsSession
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, BulkLoad = 0x07, Login7 = 0x10, PreLogin = 0x12;
        private const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const byte SelectCommand = 0xC1;

        private static readonly Regex BulkMetadata = new Regex(
            @"^\s*select\s+@@trancount\s*;\s*SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex InsertBulk = new Regex(@"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly TcpClient client;
        private readonly string dataFolder;
        private NetworkStream stream;
        private Engine engine;
        private int packetSize = 4096;
        private string bulkTable;

        public TdsSession(TcpClient client, string dataFolder)
        {
            this.client = client;
            this.dataFolder = dataFolder;
        }

        public void Run()
        {
            try
            {
                using (this.client)
                {
                    this.stream = this.client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = this.ReadMessage(out type)) != null)
                    {
                        if (!this.Handle(type, message))
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
            finally
            {
                if (this.engine != null)
                    this.engine.Dispose();
            }
        }

        private bool Handle(byte type, byte[] message)
        {
            var writer = new TdsWriter();
            switch (type)
            {
                case PreLogin:
                    // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off).
                    writer.Bytes(0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
                                 0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF,
                                 0x0B, 0x00, 0x0C, 0x38, 0x00, 0x00, 0x02, 0x00, 0x00);
                    break;
                case Login7:
                    if (!this.Login(message, writer))
                    {
                        this.Send(writer);
                        return false;
                    }

                    break;
                case SqlBatch:
                    this.Batch(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), writer);
                    break;
                case Rpc:
                    this.Procedure(message, writer);
                    break;
                case BulkLoad:
                    this.Guarded(writer, DoneToken, () =>
                    {
                        int rows = this.Bulk(new TdsReader(message));
                        writer.Done(DoneToken, DoneCount, 0, rows);
                    });
                    break;
                case Attention:
                    // Attention is acknowledged without stopping anything, since each message is
                    // answered in full before the next one is read; SQL Server cancels the running
                    // request.
                    writer.Done(DoneToken, DoneAttention, 0, 0);
                    break;
                default:
                    writer.Error(40000, 16, "The stand-in does not take TDS messages of type " + type + ".");
                    writer.Done(DoneToken, DoneError, 0, 0);
                    break;
            }

            this.Send(writer);
            return true;
        }

        private bool Login(byte[] message, TdsWriter writer)
        {
            // Only the packet size and the database are read from LOGIN7, so the user name and
            // password are never checked, unlike SQL Server, which authenticates the login.
            int requestedPacketSize = BitConverter.ToInt32(message, 8);
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            try
            {
                this.engine = new Engine(this.dataFolder, database);
            }
            catch (SqlErrorException ex)
            {
                writer.Error(ex.Number, 14, ex.Message);
                writer.Done(DoneToken, DoneError, 0, 0);
                return false;
            }

            writer.EnvChange(1, this.engine.Database, "master");
            writer.Byte(0xE3);
            writer.UShort((ushort)(3 + TdsWriter.Collation.Length));
            writer.Byte(7);
            writer.Byte((byte)TdsWriter.Collation.Length);
            writer.Bytes(TdsWriter.Collation);
            writer.Byte(0);
            int size = requestedPacketSize >= 512 ? requestedPacketSize : 4096;
            writer.EnvChange(4, size.ToString(), "4096");
            const string program = "SQL Server stand-in";
            writer.Byte(0xAD);
            writer.UShort((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            writer.Byte(1);
            writer.Bytes(0x74, 0x00, 0x00, 0x04);
            writer.BVarChar(program);
            writer.Bytes(11, 0, 0x0C, 0x38);
            writer.Done(DoneToken, 0, 0, 0);
            this.packetSize = size;
            return true;
        }

        private void Batch(string text, TdsWriter writer)
        {
            Match match;
            if ((match = BulkMetadata.Match(text)).Success)
            {
                // SqlBulkCopy asks for @@trancount, the target's columns and their collations.
                this.Guarded(writer, DoneToken, () =>
                {
                    ResultSet columns = this.engine.Describe(match.Groups[1].Value);
                    var tranCount = new ResultSet();
                    tranCount.Columns.Add(new Column { Name = string.Empty, Type = ColumnType.Int });
                    tranCount.Rows.Add(new object[] { 0 });
                    var results = new BatchResult();
                    results.ResultSets.Add(tranCount);
                    results.ResultSets.Add(columns);
                    if (match.Groups[2].Value.Trim().Length > 0)
                    {
                        var collations = new ResultSet();
                        collations.Columns.Add(new Column { Name = "colid", Type = ColumnType.Int });
                        collations.Columns.Add(new Column { Name = "name", Type = ColumnType.NVarChar });
                        collations.Columns.Add(new Column { Name = "tds_collation", Type = ColumnType.VarBinary });
                        collations.Columns.Add(new Column { Name = "collation_name", Type = ColumnType.NVarChar });
                        for (int i = 0; i < columns.Columns.Count; i++)
                            collations.Rows.Add(new object[] { i + 1, columns.Columns[i].Name, null, null });
                        results.ResultSets.Add(collations);
                    }

                    WriteResults(writer, results, false);
                });
            }
            else if ((match = InsertBulk.Match(text)).Success)
            {
                this.bulkTable = match.Groups[1].Value;
                writer.Done(DoneToken, 0, 0, 0);
            }
            else
            {
                this.Guarded(writer, DoneToken, () => WriteResults(writer, this.engine.Execute(text, null), false));
            }
        }

        /// <summary>
        /// Only sp_executesql: its statement, its parameter list and the parameters' values.
        /// </summary>
        private void Procedure(byte[] message, TdsWriter writer)
        {
            var reader = new TdsReader(message) { Position = SkipHeaders(message) };
            ushort nameLength = reader.UShort();
            string name = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Chars(nameLength);
            reader.UShort();
            this.Guarded(writer, DoneProcToken, () =>
            {
                // Any procedure other than sp_executesql gives error 2812 here, where SQL Server
                // runs it.
                if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new SqlErrorException(2812, "Could not find stored procedure '" + name + "'.");
                var parameters = new List<KeyValuePair<string, object>>();
                while (reader.Position < message.Length)
                {
                    string parameterName = reader.Chars(reader.Byte());
                    // The parameter status byte is skipped, so output parameters get no values
                    // back and the return status is always 0, where SQL Server returns both.
                    reader.Byte();
                    object value = reader.Value(reader.TypeInfo());
                    parameters.Add(new KeyValuePair<string, object>(parameterName, value));
                }

                WriteResults(writer, this.engine.Execute((string)parameters[0].Value, parameters.Skip(2).ToList()), true);
            });
        }

        /// <summary>
        /// The rows that follow "insert bulk": COLMETADATA, ROW tokens, DONE.
        /// </summary>
        private int Bulk(TdsReader reader)
        {
            if (reader.Byte() != 0x81)
                throw new SqlErrorException(4804, "The bulk load has no column metadata.");
            int count = reader.UShort();
            var names = new List<string>();
            var types = new List<TdsReader.TypeInfoData>();
            for (int i = 0; i < count; i++)
            {
                reader.UInt();
                reader.UShort();
                types.Add(reader.TypeInfo());
                names.Add(reader.Chars(reader.Byte()));
            }

            var rows = new List<object[]>();
            while (reader.Byte() == 0xD1)
                rows.Add(types.Select(reader.Value).ToArray());
            return this.engine.BulkInsert(this.bulkTable, names, rows);
        }

        /// <summary>
        /// Runs action; an error replaces whatever it wrote with ERROR and a DONE marked as error.
        /// </summary>
        private void Guarded(TdsWriter writer, byte doneToken, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                writer.Clear();
                writer.Error(ex is SqlErrorException ? ((SqlErrorException)ex).Number : 50000, 16, ex.Message);
                writer.Done(doneToken, DoneError, 0, 0);
            }
        }

        private static void WriteResults(TdsWriter writer, BatchResult results, bool inProcedure)
        {
            byte done = inProcedure ? DoneInProcToken : DoneToken;
            for (int i = 0; i < results.ResultSets.Count; i++)
            {
                ResultSet resultSet = results.ResultSets[i];
                writer.ColumnMetadata(resultSet.Columns);
                foreach (var row in resultSet.Rows)
                    writer.Row(resultSet.Columns, row);
                bool last = !inProcedure && i == results.ResultSets.Count - 1 && results.RecordsAffected < 0;
                writer.Done(done, (ushort)(DoneCount | (last ? 0 : DoneMore)), SelectCommand, resultSet.Rows.Count);
            }

            if (results.RecordsAffected >= 0 || results.ResultSets.Count == 0)
                writer.Done(done, (ushort)((results.RecordsAffected >= 0 ? DoneCount : 0) | (inProcedure ? DoneMore : 0)), 0, Math.Max(results.RecordsAffected, 0));
            if (inProcedure)
            {
                writer.Byte(0x79);
                writer.Int(0);
                writer.Done(DoneProcToken, 0, 0, 0);
            }
        }

        /// <summary>
        /// Batches and RPCs start with ALL_HEADERS, whose first DWORD is its own length.
        /// </summary>
        private static int SkipHeaders(byte[] message)
        {
            int length = message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
            return length >= 4 && length <= message.Length && length < 1024 ? length : 0;
        }

        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!this.ReadExactly(header))
                    return null;
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!this.ReadExactly(payload))
                    return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = this.stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }

            return true;
        }

        private void Send(TdsWriter writer)
        {
            byte[] data = writer.ToArray();
            int chunk = this.packetSize - 8;
            byte packetId = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += chunk)
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // Bytes 4 and 5, the SPID, stay 0 here, while SQL Server fills them with the
                // session's id.
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                this.stream.Write(packet, 0, packet.Length);
                if (last)
                    break;
            }
        }
    }
}
