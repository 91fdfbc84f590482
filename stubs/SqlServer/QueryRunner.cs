// Stand-in for SQL Server, used by the agent's tests and for development (not a database server).
// Runs a batch on SQLite and writes each result set as COLMETADATA, ROW and DONE tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs one SQL text with its parameters on a SQLite connection and writes each result set it
    /// yields to a TokenWriter, followed by a closing DONE or DONEPROC that carries the number of
    /// changed rows. Each set's rows are read in full before anything is written, because the
    /// column types are picked from the values returned. Unlike SQL Server, the text is parsed and
    /// run by SQLite, so it must be in SQLite's dialect rather than T-SQL.
    /// </summary>
    internal enum ColumnKind
    {
        BigInt,
        Float,
        NVarChar,
        NVarCharMax,
        VarBinary,
        VarBinaryMax,
    }

    internal sealed class StatementCancelledException : Exception
    {
    }

    internal static class QueryRunner
    {
        // Runs the text with its parameters; the final DONE (or DONEPROC for an RPC) closes the reply.
        public static void Run(SqliteConnection connection, string sql, IList<RpcParameter> parameters, TokenWriter writer, bool inProcedure, Func<bool> cancelled)
        {
            byte resultDone = inProcedure ? TokenWriter.TokenDoneInProc : TokenWriter.TokenDone;
            byte finalDone = inProcedure ? TokenWriter.TokenDoneProc : TokenWriter.TokenDone;
            try
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (RpcParameter parameter in parameters)
                    {
                        command.Parameters.Add(new SqliteParameter(parameter.Name, parameter.Value ?? DBNull.Value));
                    }

                    // Counted from the connection's total, as SQLite's count of the last change outlives DDL statements.
                    int changesBefore = raw.sqlite3_total_changes(connection.Handle);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                WriteResultSet(reader, writer, resultDone, cancelled);
                            }
                        }
                        while (reader.NextResult());

                        reader.Close();
                        if (inProcedure)
                        {
                            writer.ReturnStatus(0);
                        }

                        if (reader.RecordsAffected >= 0)
                        {
                            int changes = raw.sqlite3_total_changes(connection.Handle) - changesBefore;
                            writer.Done(finalDone, TokenWriter.DoneCount, TokenWriter.CommandOther, changes);
                        }
                        else
                        {
                            writer.Done(finalDone, TokenWriter.DoneFinal, 0, 0);
                        }
                    }
                }
            }
            catch (SqliteException exception)
            {
                if (cancelled())
                {
                    throw new StatementCancelledException();
                }

                // Every SQLite failure goes out as error 50000, state 1, severity 16, carrying
                // SQLite's own message, unlike SQL Server, which gives each error its own number.
                writer.Error(50000, 1, 16, exception.Message, null);
                writer.Done(finalDone, TokenWriter.DoneError, 0, 0);
            }
            catch (InvalidOperationException exception)
            {
                // Microsoft.Data.Sqlite reports a missing parameter value this way.
                writer.Error(50000, 1, 16, exception.Message, null);
                writer.Done(finalDone, TokenWriter.DoneError, 0, 0);
            }
        }

        private static void WriteResultSet(SqliteDataReader reader, TokenWriter writer, byte doneToken, Func<bool> cancelled)
        {
            int count = reader.FieldCount;
            string[] names = new string[count];
            string[] declaredTypes = new string[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = reader.GetName(i) ?? string.Empty;
                try
                {
                    declaredTypes[i] = reader.GetDataTypeName(i);
                }
                catch (Exception)
                {
                    declaredTypes[i] = null;
                }
            }

            // All rows of a set are held in memory before any token is written, where SQL Server
            // streams rows as they are produced.
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                if (cancelled())
                {
                    throw new StatementCancelledException();
                }

                object[] row = new object[count];
                for (int i = 0; i < count; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }

                rows.Add(row);
            }

            ColumnKind[] kinds = new ColumnKind[count];
            for (int i = 0; i < count; i++)
            {
                // Column types come from the values actually returned, so the same query can
                // report bigint on one run and nvarchar on another, unlike SQL Server, where a
                // result column's type follows from the query itself.
                kinds[i] = ChooseKind(rows, i, declaredTypes[i]);
            }

            writer.Byte(0x81);
            writer.UInt16(count);
            for (int i = 0; i < count; i++)
            {
                writer.Int32(0);
                // Every column is marked nullable with user type 0, where SQL Server reports each
                // column's real nullability.
                writer.UInt16(0x0001);
                WriteTypeInfo(writer, kinds[i]);
                writer.BVarChar(names[i]);
            }

            foreach (object[] row in rows)
            {
                writer.Byte(0xD1);
                for (int i = 0; i < count; i++)
                {
                    WriteValue(writer, kinds[i], row[i]);
                }
            }

            writer.Done(doneToken, (ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount), TokenWriter.CommandSelect, rows.Count);
        }

        // The SQL Server type of a column, from the SQLite storage classes of its values.
        private static ColumnKind ChooseKind(List<object[]> rows, int column, string declaredType)
        {
            bool integers = false;
            bool reals = false;
            bool texts = false;
            bool blobs = false;
            int longest = 0;
            foreach (object[] row in rows)
            {
                object value = row[column];
                if (value is long)
                {
                    integers = true;
                }
                else if (value is double)
                {
                    reals = true;
                }
                else if (value is byte[] bytes)
                {
                    blobs = true;
                    longest = Math.Max(longest, bytes.Length);
                }
                else if (value != null)
                {
                    texts = true;
                }
            }

            if (!integers && !reals && !texts && !blobs)
            {
                return KindOfDeclaredType(declaredType);
            }

            if (!texts && !blobs)
            {
                return reals ? ColumnKind.Float : ColumnKind.BigInt;
            }

            if (blobs && !texts && !integers && !reals)
            {
                return longest <= 8000 ? ColumnKind.VarBinary : ColumnKind.VarBinaryMax;
            }

            foreach (object[] row in rows)
            {
                if (row[column] != null)
                {
                    longest = Math.Max(longest, AsText(row[column]).Length);
                }
            }

            return longest <= 4000 ? ColumnKind.NVarChar : ColumnKind.NVarCharMax;
        }

        // SQLite's affinity rules, for a column without values. A declared BLOB is left out on purpose:
        // Microsoft.Data.Sqlite also names an untyped expression (such as "null as c") BLOB, and those go as nvarchar.
        private static ColumnKind KindOfDeclaredType(string declaredType)
        {
            string type = (declaredType ?? string.Empty).ToUpperInvariant();
            if (type.Contains("INT"))
            {
                return ColumnKind.BigInt;
            }

            if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT"))
            {
                return ColumnKind.NVarChar;
            }

            if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB"))
            {
                return ColumnKind.Float;
            }

            return ColumnKind.NVarChar;
        }

        private static void WriteTypeInfo(TokenWriter writer, ColumnKind kind)
        {
            switch (kind)
            {
                case ColumnKind.BigInt:
                    writer.Byte(0x26);
                    writer.Byte(8);
                    break;
                case ColumnKind.Float:
                    writer.Byte(0x6D);
                    writer.Byte(8);
                    break;
                case ColumnKind.NVarChar:
                case ColumnKind.NVarCharMax:
                    writer.Byte(0xE7);
                    writer.UInt16(kind == ColumnKind.NVarChar ? 8000 : 0xFFFF);
                    writer.Bytes(TokenWriter.Collation);
                    break;
                default:
                    writer.Byte(0xA5);
                    writer.UInt16(kind == ColumnKind.VarBinary ? 8000 : 0xFFFF);
                    break;
            }
        }

        private static void WriteValue(TokenWriter writer, ColumnKind kind, object value)
        {
            switch (kind)
            {
                case ColumnKind.BigInt:
                    if (value == null)
                    {
                        writer.Byte(0);
                    }
                    else
                    {
                        writer.Byte(8);
                        writer.Int64((long)value);
                    }

                    break;
                case ColumnKind.Float:
                    if (value == null)
                    {
                        writer.Byte(0);
                    }
                    else
                    {
                        writer.Byte(8);
                        writer.Double(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    }

                    break;
                case ColumnKind.NVarChar:
                case ColumnKind.VarBinary:
                    byte[] bytes = ToBytes(kind, value);
                    if (bytes == null)
                    {
                        writer.UInt16(0xFFFF);
                    }
                    else
                    {
                        writer.UInt16(bytes.Length);
                        writer.Bytes(bytes);
                    }

                    break;
                default:
                    writer.Plp(ToBytes(kind, value));
                    break;
            }
        }

        private static byte[] ToBytes(ColumnKind kind, object value)
        {
            if (value == null)
            {
                return null;
            }

            if (kind == ColumnKind.VarBinary || kind == ColumnKind.VarBinaryMax)
            {
                return (byte[])value;
            }

            return Encoding.Unicode.GetBytes(AsText(value));
        }

        private static string AsText(object value)
        {
            switch (value)
            {
                case double real:
                    return real.ToString("R", CultureInfo.InvariantCulture);
                case byte[] bytes:
                    return "0x" + Convert.ToHexString(bytes);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
