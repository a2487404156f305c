// Stand-in for DevExpress.DataAccess.ConnectionParameters (not served by any registry): only the members AllevikReportDesigner calls.
using DevExpress.Utils;

namespace DevExpress.DataAccess.ConnectionParameters
{
    public enum MsSqlAuthorizationType { Windows, SqlServer }
    public abstract class DataConnectionParametersBase { }
    public class MsSqlConnectionParameters : DataConnectionParametersBase
    {
        public MsSqlConnectionParameters(string serverName, string databaseName, string userName, string password, MsSqlAuthorizationType authorizationType)
        { ServerName = serverName; DatabaseName = databaseName; UserName = userName; Password = password; AuthorizationType = authorizationType; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public MsSqlAuthorizationType AuthorizationType { get; set; }
        public DefaultBoolean Encrypt { get; set; } = DefaultBoolean.Default;
        public DefaultBoolean TrustServerCertificate { get; set; } = DefaultBoolean.Default;
    }
}
