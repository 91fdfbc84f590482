using System.Data;
using System.IO;

namespace Taxation.Gateway.Agent.RequestHandling.Sql
{
    public interface IDbResponseWriter
    {
        /// <summary>
        /// Writes the current result set's rows and returns how many there were.
        /// </summary>
        int WriteResponse(IDataReader reader, TextWriter writer);
    }
}
