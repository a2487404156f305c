// Stand-in for DevExpress.DataAccess.Web (not served by any registry): the connection provider contract AllevikReportDesigner implements.
using System.Collections.Generic;
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.Web
{
    public interface IDataSourceWizardConnectionStringsProvider
    {
        Dictionary<string, string> GetConnectionDescriptions();
        DataConnectionParametersBase GetDataConnectionParameters(string name);
    }
}
