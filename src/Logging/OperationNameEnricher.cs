/*
 * Serilog enricher, attached in Program.Main, that adds the current operation name from
 * CorrelationIdManager to each event for the console template's {OperationName}. An empty name
 * adds nothing, and an event that already has the property keeps its own.
 */
using Serilog.Core;
using Serilog.Events;

namespace Taxation.Gateway.Agent.Logging
{
    public class OperationNameEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            string name = CorrelationIdManager.GetOperationName();
            if (!string.IsNullOrEmpty(name))
            {
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(CorrelationIdManager.OperationNameKey, name));
            }
        }
    }
}
