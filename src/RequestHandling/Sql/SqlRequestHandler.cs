/*
 * Runs a SQL request from start to finish. It parses the JSON instructions, creates a connection
 * for the data source and chosen database, prepares the command with its type, timeout and
 * parameters, and hands it to the sender for the ExecutionType. The connection, command and
 * cancellation registration live until the sender finishes and are then disposed in reverse order,
 * so the registration is removed before the command goes away.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Taxation.Gateway.Agent.DataSources;
using Taxation.Gateway.Agent.Logging;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public class SqlRequestHandler : IRequestHandler
    {
        private readonly Func<string, ISqlResultSender> getResultSender;
        private readonly IDbConnectionFactory connectionFactory;

        public SqlRequestHandler(Func<string, ISqlResultSender> getResultSender, IDbConnectionFactory connectionFactory)
        {
            this.getResultSender = getResultSender;
            this.connectionFactory = connectionFactory;
        }

        public async Task ExecuteAsync(Request request, DataSource dataSource, SendPart sendPart)
        {
            var sqlRequest = JsonConvert.DeserializeObject<SqlRequest>(request.Instructions);

            CorrelationIdManager.SetOperationName(sqlRequest.ExecutionType);

            Log.Information("Processing SQL request ID '{RequestId}' on data source '{DataSourceId}' and database '{Database}' with correlation ID '{CorrelationId}'",
                request.Id,
                request.DataSourceId,
                sqlRequest.Database ?? "(default)",
                request.CorrelationId ?? "<none>");
            using DbConnection connection = connectionFactory.CreateConnection(dataSource, sqlRequest.Database);
            using DbCommand command = connection.CreateCommand();
            using CancellationTokenRegistration registration = CreateCancellationTokenRegistration(request.CancellationToken, command);

            // The registration already exists at this check, so cancellation at any later point
            // cancels the running command; a token already cancelled here stops the request before
            // the connection is opened.
            if (request.CancellationToken.IsCancellationRequested)
            {
                return;
            }

            command.CommandText = sqlRequest.Query;
            // Parsing is case-sensitive and throws on any name outside CommandType, such as
            // "text"; when the instructions give no value, the default is Text.
            command.CommandType = Enum.Parse<CommandType>(sqlRequest.CommandType);
            if (request.TimeoutInSeconds != null)
            {
                // Without a timeout, the command keeps the provider's default.
                command.CommandTimeout = request.TimeoutInSeconds.Value;
            }

            if (sqlRequest.Parameters != null)
            {
                // Parameters are converted before the connection opens, so a bad value or type
                // name fails without connecting.
                command.Parameters.AddRange(sqlRequest.Parameters.Select(p => p.CreateParameter()).ToArray());
            }

            connection.Open();

            // Resolved after Open, so an unknown execution type is reported only after connecting
            // has succeeded.
            ISqlResultSender? sqlResultSender = getResultSender(sqlRequest.ExecutionType);
            if (sqlResultSender == null)
            {
                throw new Exception("Unknown SQL execution type: " + sqlRequest.ExecutionType);
            }
            await sqlResultSender.SendResult(request.Id, command, sendPart);
        }

        /// <summary>
        /// Swallow ObjectDisposedException when attempting to cancel the command through a background thread,
        /// since it would otherwise crash the process.
        /// </summary>
        private static CancellationTokenRegistration CreateCancellationTokenRegistration(CancellationToken cancellationToken, IDbCommand command)
        {
            return cancellationToken.Register(() =>
            {
                try
                {
                    command.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // yeah swallow, not much else we can do here.
                }
            });
        }
    }
}
