// Stand-in for DevExpress.XtraReports.Web.ReportDesigner.Services (not served by any registry): the designer error hook AllevikReportDesigner overrides.
using System;
using System.ServiceModel;

namespace DevExpress.XtraReports.Web.ReportDesigner.Services
{
    /// <summary>Messages shown to the designer's client: the error's own message.</summary>
    public class ReportDesignerExceptionHandler
    {
        public virtual string GetUnknownExceptionMessage(Exception error) { return error.Message; }
        public virtual string GetFaultExceptionMessage(FaultException error) { return error.Message; }
        public virtual string GetExceptionMessage(Exception error) { return error.Message; }
    }
}
