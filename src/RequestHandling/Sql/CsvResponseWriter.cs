/*
 * Writes every row of a data reader to a text writer as CSV using the invariant culture, and
 * returns how many rows were written. No header row is written, and an empty reader writes nothing
 * and returns 0.
 */
using System.Data;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public class CsvResponseWriter : IDbResponseWriter
    {
        public int WriteResponse(IDataReader reader, TextWriter writer)
        {
            int numberOfRecords = 0;

            var csvWriter = new CsvWriter(writer, new Configuration{ CultureInfo = CultureInfo.InvariantCulture }, true);

            while (reader.Read())
            {
                numberOfRecords++;

                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        if (reader.GetFieldType(i) == typeof(string))
                        {
                            // A null string column becomes an unquoted NUL character, so it can be
                            // told apart from an empty string, which is written quoted. Other null
                            // columns become empty fields.
                            csvWriter.WriteField("\0", false);
                        }
                        else
                        {
                            csvWriter.WriteField((string)null);
                        }
                        continue;
                    }

                    var value = reader[i];
                    if (value is string s)
                    {
                        csvWriter.WriteField(s, true);
                    }
                    else
                    {
                        csvWriter.WriteField(value);
                    }
                }

                csvWriter.NextRecord();
            }

            return numberOfRecords;
        }
    }
}
