/*
 * Runs a command that returns no rows and sends the affected-row count as a text part named
 * result.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using Serilog;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public class SqlNonQueryResultSender : ISqlResultSender
    {
        public const string ResultType = "nonquery";


        public async Task SendResult(string requestId, IDbCommand command, SendPart sendPart)
        {
            var sw = Stopwatch.StartNew();
            // The command runs before the part opens, so the count is known first. For statements
            // other than inserts, updates and deletes, ADO.NET reports -1.
            int result = command.ExecuteNonQuery();

            await sendPart("result", "text/plain", null, async streamWriter =>
            {
                await streamWriter.WriteAsync(result.ToString(CultureInfo.InvariantCulture));
            });
            Log.Information("SQL non-query request ID '{RequestId}' returned in {Elapsed}", requestId, sw.Elapsed);
        }
    }
}
