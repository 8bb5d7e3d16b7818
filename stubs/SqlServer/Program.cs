// Stand-in for SQL Server, which does not run here and which no registry serves. It listens on
// the address and port of settings.json, speaks the SQL Server wire protocol (TDS 7.4) as far as
// System.Data.SqlClient needs it, and hands every statement to PostgreSQL through Npgsql: one
// PostgreSQL database for each database name. A batch "Exec name args" runs as
// "SELECT * FROM name(args)", "use [db]" switches database, anything else runs as it is.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main()
        {
            JsonElement objSettings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"))).RootElement;
            TcpListener objListener = new TcpListener(IPAddress.Parse(objSettings.GetProperty("Address").GetString()), objSettings.GetProperty("Port").GetInt32());
            objListener.Start();
            Console.WriteLine("Listening on " + objListener.LocalEndpoint);
            while (true)
            {
                Session objSession = new Session(objListener.AcceptTcpClient(), objSettings.GetProperty("PostgreSql").GetString(), objSettings.GetProperty("DefaultDatabase").GetString());
                new Thread(objSession.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection and the PostgreSQL connection that serves it.</summary>
    internal class Session
    {
        private static readonly Regex rxUse = new Regex(@"^\s*use\s+\[?([^\]\s;]+)\]?[\s;]*$", RegexOptions.IgnoreCase);
        private static readonly Regex rxExec = new Regex(@"^\s*exec(?:ute)?\s+\[?([\w.]+)\]?(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly byte[] bCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static long lngTransactionIds;

        private readonly TcpClient objClient;
        private readonly Stream objStream;
        private readonly string strPostgreSql;
        private string strLoginDatabase, strDatabase;
        private NpgsqlConnection objConnection;
        private NpgsqlTransaction objTransaction;
        private byte[] bTransactionId;

        public Session(TcpClient objClient, string strPostgreSql, string strDefaultDatabase)
        {
            this.objClient = objClient;
            objStream = objClient.GetStream();
            this.strPostgreSql = strPostgreSql;
            strLoginDatabase = strDefaultDatabase;
        }

        public void Run()
        {
            try
            {
                byte bType, bStatus;
                byte[] bPayload;
                while ((bPayload = ReadMessage(out bType, out bStatus)) != null)
                {
                    if ((bStatus & 0x08) != 0)
                    {
                        // A reset here only rolls back the open transaction and returns to the
                        // login database, whereas SQL Server's connection reset also clears other
                        // session state such as temporary tables and SET options.
                        Reset();
                    }
                    MemoryStream msReply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(msReply);
                    switch (bType)
                    {
                        case 0x12: // PRELOGIN: only the ENCRYPTION option, "not supported".
                            w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                            break;
                        case 0x10:
                            Login(bPayload, w);
                            break;
                        case 0x01:
                            int intHeaders = BitConverter.ToInt32(bPayload, 0);
                            Batch(Encoding.Unicode.GetString(bPayload, intHeaders, bPayload.Length - intHeaders), w);
                            break;
                        case 0x0E:
                            TransactionRequest(BitConverter.ToUInt16(bPayload, BitConverter.ToInt32(bPayload, 0)), w);
                            break;
                        // An attention only gets a DONE with the attention bit, because each batch
                        // has already replied by then; SQL Server would also cancel a batch still
                        // running.
                        case 0x06: // Attention
                            Done(w, 0x20, 0, 0);
                            break;
                        // Other requests end the session here, including the RPC requests (type
                        // 0x03) that SqlClient sends for parameterized commands, which SQL Server
                        // runs.
                        default:
                            throw new InvalidDataException("Unsupported packet type " + bType);
                    }
                    Send(msReply.ToArray());
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException))
                {
                    Console.Error.WriteLine(ex);
                }
            }
            finally
            {
                objTransaction?.Dispose();
                objConnection?.Dispose();
                objClient.Dispose();
            }
        }

        private byte[] ReadMessage(out byte bType, out byte bStatus)
        {
            MemoryStream msMessage = new MemoryStream();
            byte[] bHeader = new byte[8];
            bStatus = 0;
            do
            {
                if (!ReadExactly(bHeader))
                {
                    bType = 0;
                    return null;
                }
                byte[] bData = new byte[((bHeader[2] << 8) | bHeader[3]) - 8];
                if (!ReadExactly(bData))
                {
                    throw new IOException("Connection closed inside a packet");
                }
                msMessage.Write(bData, 0, bData.Length);
                bStatus |= bHeader[1];
            } while ((bHeader[1] & 0x01) == 0);
            bType = bHeader[0];
            return msMessage.ToArray();
        }

        private bool ReadExactly(byte[] bBuffer)
        {
            try
            {
                objStream.ReadExactly(bBuffer, 0, bBuffer.Length);
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        /// <summary>Sends a reply as type 0x04 packets of at most 4096 bytes.</summary>
        private void Send(byte[] bReply)
        {
            int intOffset = 0;
            byte bPacketId = 1;
            do
            {
                int intLength = Math.Min(4088, bReply.Length - intOffset);
                bool bLast = intOffset + intLength == bReply.Length;
                byte[] bPacket = new byte[intLength + 8];
                bPacket[0] = 0x04;
                bPacket[1] = (byte)(bLast ? 0x01 : 0x00);
                bPacket[2] = (byte)(bPacket.Length >> 8);
                bPacket[3] = (byte)bPacket.Length;
                bPacket[6] = bPacketId++;
                Buffer.BlockCopy(bReply, intOffset, bPacket, 8, intLength);
                objStream.Write(bPacket, 0, bPacket.Length);
                intOffset += intLength;
            } while (intOffset < bReply.Length);
        }

        /// <summary>
        /// The login's user name and password are never read, so any login to a database that opens
        /// is accepted, where SQL Server checks them.
        /// </summary>
        private void Login(byte[] bPayload, BinaryWriter w)
        {
            int intOffset = BitConverter.ToUInt16(bPayload, 68), intLength = BitConverter.ToUInt16(bPayload, 70);
            if (intLength > 0)
            {
                strLoginDatabase = Encoding.Unicode.GetString(bPayload, intOffset, intLength * 2);
            }
            try
            {
                UseDatabase(strLoginDatabase);
            }
            catch (NpgsqlException ex)
            {
                Error(w, ex.Message);
                return;
            }

            MemoryStream msAck = new MemoryStream();
            BinaryWriter a = new BinaryWriter(msAck);
            a.Write((byte)1);
            a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            a.Write(BVarChar("SQL Server stand-in"));
            a.Write(new byte[] { 16, 0, 0, 0 });
            w.Write((byte)0xAD);
            w.Write((ushort)msAck.Length);
            w.Write(msAck.ToArray());
            Done(w, 0, 0, 0);
        }

        /// <summary>A pooled connection's reuse: back to the login database, with no transaction open.</summary>
        private void Reset()
        {
            objTransaction?.Rollback();
            objTransaction = null;
            if (strDatabase != strLoginDatabase)
            {
                UseDatabase(strLoginDatabase);
            }
        }

        private void UseDatabase(string strName)
        {
            NpgsqlConnection objNew = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(strPostgreSql) { Database = strName }.ConnectionString);
            objNew.Open();
            objConnection?.Dispose();
            objConnection = objNew;
            strDatabase = strName;
        }

        private void Batch(string strBatch, BinaryWriter w)
        {
            Match mUse = rxUse.Match(strBatch);
            Match mExec = rxExec.Match(strBatch);
            long lngStart = w.BaseStream.Position;
            try
            {
                if (mUse.Success)
                {
                    string strOld = strDatabase;
                    UseDatabase(mUse.Groups[1].Value);
                    EnvChange(w, 1, BVarChar(strDatabase), BVarChar(strOld));
                    Done(w, 0, 0, 0);
                    return;
                }
                string strSql = mExec.Success ? "SELECT * FROM " + mExec.Groups[1].Value + "(" + mExec.Groups[2].Value.Trim() + ")" : strBatch;
                using (NpgsqlCommand objCmd = new NpgsqlCommand(strSql, objConnection, objTransaction))
                using (NpgsqlDataReader objReader = objCmd.ExecuteReader())
                {
                    bool bMore;
                    do
                    {
                        bool bSelect = objReader.FieldCount > 0;
                        long lngCount = bSelect ? WriteResult(objReader, w) : objReader.RecordsAffected;
                        bMore = objReader.NextResult();
                        Done(w, 0x10 | (bMore ? 0x01 : 0), bSelect ? 0xC1 : 0xC3, lngCount);
                    } while (bMore);
                }
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException)
            {
                w.BaseStream.SetLength(lngStart);
                Error(w, ex.Message);
            }
        }

        /// <summary>Writes COLMETADATA and the rows: whole numbers as INTN, other numbers as FLTN, the rest as NVARCHAR.</summary>
        private static long WriteResult(NpgsqlDataReader objReader, BinaryWriter w)
        {
            char[] chKinds = new char[objReader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)chKinds.Length);
            for (int i = 0; i < chKinds.Length; i++)
            {
                Type objType = objReader.GetFieldType(i);
                // Decimals go out as 8-byte floats and can lose digits, and dates, booleans and
                // other types go out as text, where SQL Server sends each column in its own type.
                chKinds[i] = objType == typeof(short) || objType == typeof(int) ? 'I' : objType == typeof(long) ? 'L'
                    : objType == typeof(float) || objType == typeof(double) || objType == typeof(decimal) ? 'F' : 'S';
                w.Write(0u);
                w.Write((ushort)0x0001);
                switch (chKinds[i])
                {
                    case 'I': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'L': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'F': w.Write(new byte[] { 0x6D, 8 }); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(bCollation); break;
                }
                w.Write(BVarChar(objReader.GetName(i)));
            }
            long lngRows = 0;
            while (objReader.Read())
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < chKinds.Length; i++)
                {
                    object objValue = objReader.GetValue(i);
                    if (objValue is DBNull)
                    {
                        if (chKinds[i] == 'S') w.Write((ushort)0xFFFF); else w.Write((byte)0);
                        continue;
                    }
                    switch (chKinds[i])
                    {
                        case 'I': w.Write((byte)4); w.Write(Convert.ToInt32(objValue)); break;
                        case 'L': w.Write((byte)8); w.Write(Convert.ToInt64(objValue)); break;
                        case 'F': w.Write((byte)8); w.Write(Convert.ToDouble(objValue)); break;
                        default:
                            byte[] bText = Encoding.Unicode.GetBytes(Convert.ToString(objValue, CultureInfo.InvariantCulture));
                            // Text over 8000 bytes (4000 UTF-16 units) is cut short, unlike a SQL
                            // Server nvarchar(max) value, which comes back whole.
                            w.Write((ushort)Math.Min(bText.Length, 8000));
                            w.Write(bText, 0, Math.Min(bText.Length, 8000));
                            break;
                    }
                }
                lngRows++;
            }
            return lngRows;
        }

        /// <summary>Begin (5), commit (7) and rollback (8) requests, as one PostgreSQL transaction.</summary>
        private void TransactionRequest(ushort intRequest, BinaryWriter w)
        {
            try
            {
                // Requests other than these three, such as saving a savepoint, change nothing and
                // still get a plain DONE, where SQL Server acts on them.
                if (intRequest == 5)
                {
                    objTransaction = objConnection.BeginTransaction();
                    bTransactionId = BitConverter.GetBytes(Interlocked.Increment(ref lngTransactionIds));
                    EnvChange(w, 8, Prefixed(bTransactionId), new byte[] { 0 });
                }
                else if (intRequest == 7 || intRequest == 8)
                {
                    NpgsqlTransaction objEnding = objTransaction;
                    objTransaction = null;
                    if (intRequest == 7) objEnding.Commit(); else objEnding.Rollback();
                    EnvChange(w, (byte)(intRequest == 7 ? 9 : 10), new byte[] { 0 }, Prefixed(bTransactionId));
                }
                Done(w, 0, 0, 0);
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException)
            {
                Error(w, ex.Message);
            }
        }

        private static byte[] Prefixed(byte[] bValue)
        {
            byte[] bResult = new byte[bValue.Length + 1];
            bResult[0] = (byte)bValue.Length;
            bValue.CopyTo(bResult, 1);
            return bResult;
        }

        /// <summary>A string with its length in UTF-16 characters in one byte before it.</summary>
        private static byte[] BVarChar(string strValue)
        {
            byte[] bResult = Prefixed(Encoding.Unicode.GetBytes(strValue));
            bResult[0] = (byte)strValue.Length;
            return bResult;
        }

        private static void EnvChange(BinaryWriter w, byte bType, byte[] bNew, byte[] bOld)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + bNew.Length + bOld.Length));
            w.Write(bType);
            w.Write(bNew);
            w.Write(bOld);
        }

        private static void Done(BinaryWriter w, int intStatus, int intCommand, long lngCount)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)intStatus);
            w.Write((ushort)intCommand);
            w.Write(lngCount);
        }

        /// <summary>An ERROR token of class 16, which the client raises as SqlException, then DONE with the error bit.</summary>
        private static void Error(BinaryWriter w, string strMessage)
        {
            MemoryStream msError = new MemoryStream();
            BinaryWriter e = new BinaryWriter(msError);
            // Every failure is reported as error 50000 of class 16 with PostgreSQL's message, not
            // with the number and severity SQL Server gives that fault.
            e.Write(50000);
            e.Write((byte)1);
            e.Write((byte)16);
            e.Write((ushort)strMessage.Length);
            e.Write(Encoding.Unicode.GetBytes(strMessage));
            e.Write(BVarChar("stand-in"));
            e.Write(BVarChar(""));
            e.Write(1);
            w.Write((byte)0xAA);
            w.Write((ushort)msError.Length);
            w.Write(msError.ToArray());
            Done(w, 0x02, 0, 0);
        }
    }
}
