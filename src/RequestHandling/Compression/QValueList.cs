using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Taxation.Gateway.Agent.RequestHandling.Compression
{
    /// <summary>
    /// Parses an Accept-Encoding value such as "gzip;q=0.5, br, *". An entry with q=0 is refused,
    /// and a null or blank value accepts nothing.
    /// </summary>
    public class QValueList
    {
        private readonly List<QValue> values = new List<QValue>();

        public QValueList(string acceptEncoding)
        {
            if (string.IsNullOrWhiteSpace(acceptEncoding))
            {
                return;
            }

            foreach (string entry in acceptEncoding.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] parameters = entry.Split(';', StringSplitOptions.TrimEntries);
                double weight = 1;
                foreach (string parameter in parameters.Skip(1))
                {
                    string[] pair = parameter.Split('=', 2, StringSplitOptions.TrimEntries);
                    if (pair.Length == 2 && pair[0].Equals("q", StringComparison.OrdinalIgnoreCase)
                        && !double.TryParse(pair[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out weight))
                    {
                        weight = 0;
                    }
                }
                this.values.Add(new QValue(parameters[0], weight));
            }
        }

        public bool AcceptWildcard => this.values.Any(v => v.Name == "*" && v.Weight > 0);

        /// <summary>
        /// The accepted one of names with the highest weight; on a tie, the one named first.
        /// </summary>
        public QValue FindPreferred(IEnumerable<string> names)
        {
            QValue preferred = default;
            foreach (string name in names ?? Enumerable.Empty<string>())
            {
                QValue value = this.values.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                if (!value.IsEmpty && value.Weight > 0 && (preferred.IsEmpty || value.Weight > preferred.Weight))
                {
                    preferred = new QValue(name, value.Weight);
                }
            }
            return preferred;
        }
    }
}
