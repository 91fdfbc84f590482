namespace Taxation.Gateway.Agent.Logging
{
    /// <summary>
    /// Keeps the current operation's name for the rest of its asynchronous flow, where
    /// OperationNameEnricher adds it to each log event.
    /// </summary>
    public static class CorrelationIdManager
    {
        public const string OperationNameKey = "OperationName";

        public static void SetOperationName(string name)
        {
            CallContext<string>.SetData(OperationNameKey, name);
        }

        public static string GetOperationName()
        {
            return CallContext<string>.GetData(OperationNameKey);
        }
    }
}
