// Stand-in for DevExpress.XtraReports.Parameters (not served by any registry): only the types that the project's files call.
using System.Collections.Generic;

namespace DevExpress.XtraReports.Parameters
{
    public class Parameter
    {
        public string Name { get; set; }
        public bool Visible { get; set; }
        public object Value { get; set; }
    }

    public class ParameterCollection : List<Parameter> { }
}
