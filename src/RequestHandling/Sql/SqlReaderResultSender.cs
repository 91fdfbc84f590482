/*
 * Streams every result set of a query as a pair of parts: the schema table as JSON, then the rows
 * as CSV without a header line. Row and result-set counts are summed over all pairs and logged
 * with the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public class SqlReaderResultSender : ISqlResultSender
    {
        public const string ResultType = "reader";
        private readonly Func<string, IDbResponseWriter> getDbResponseWriterForType;

        public SqlReaderResultSender(Func<string, IDbResponseWriter> getDbResponseWriterForType)
        {
            this.getDbResponseWriterForType = getDbResponseWriterForType;
        }

        public async Task SendResult(string requestId, IDbCommand command, SendPart sendPart)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int rowCount = 0;
            int resultSetCount = 0;
            // SequentialAccess means each row's columns must be read in order and only once, so
            // the CSV writer has to work through them from left to right.
            using (var reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
            {
                var writer = getDbResponseWriterForType("csv");
                // The do-while sends the first result set even when it has no rows. For example,
                // two SELECTs returning 3 and 5 rows give four parts, rowCount 8 and
                // resultSetCount 2.
                do
                {
                    resultSetCount++;
                    await sendPart("schematable", "application/json", Enumerable.Empty<KeyValuePair<string, string?>>(), streamWriter =>
                    {
                        string json = JsonConvert.SerializeObject(reader.GetSchemaTable());
                        streamWriter.Write(json);
                        return Task.CompletedTask;
                    });
                    await sendPart("data", "text/csv; header=absent", Enumerable.Empty<KeyValuePair<string, string?>>(), streamWriter =>
                    {
                        rowCount += writer.WriteResponse(reader, streamWriter);
                        return Task.CompletedTask;
                    });
                } while (reader.NextResult());
            }

            Log.Information("SQL reader request ID '{RequestId}' returned {RowCount} rows for {ResultSetCount} result sets in {Elapsed}",
                requestId,
                rowCount,
                resultSetCount,
                sw.Elapsed);
        }
    }
}
