/*
 * JSON instructions for a SQL request. Each parameter is carried as text plus a .NET type name and
 * is converted on demand into a SqlParameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Data.SqlClient;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public class SqlRequest
    {
        public string CommandType { get; set; } = "Text";
        public string? Database { get; set; }
        public string Query { get; set; } = null!;
        public IEnumerable<DatabaseParameter>? Parameters { get; set; }

        public string ExecutionType { get; set; } = string.Empty;

        public class DatabaseParameter
        {
            public string Name { get; set; } = null!;
            public string Value { get; set; } = null!;
            public string DataType { get; set; } = null!;

            public SqlParameter CreateParameter()
            {
                // Type.GetType must find the name, as with System.Int32; an unknown name yields
                // null, and Convert.ChangeType then throws. Guid has its own branch because
                // Convert.ChangeType cannot turn text into a Guid. A value of "1.5" as
                // System.Decimal parses the same under any machine culture.
                Type type = Type.GetType(DataType);
                object value;
                if (type == typeof(string))
                {
                    value = Value;
                }
                else if (type == typeof(Guid))
                {
                    value = Guid.Parse(Value);
                }
                else
                {
                    value = Convert.ChangeType(Value, type, CultureInfo.InvariantCulture);
                }

                return new SqlParameter(Name, value);
            }
        }
    }
}
