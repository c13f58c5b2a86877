// Stand-in for SMO's Microsoft.SqlServer.Management.Common.ServerConnection: it only names the server
// whose in-memory catalogue Server opens. Any login is accepted.
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        internal readonly string ServerInstance;

        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
        }

        public ServerConnection(SqlConnection sqlConnection)
        {
            ServerInstance = sqlConnection.DataSource;
        }
    }
}
