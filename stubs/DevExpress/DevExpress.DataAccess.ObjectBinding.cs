// Stand-in for DevExpress.DataAccess.ObjectBinding (not served by any registry): only the members AllevikReportDesigner calls.
namespace DevExpress.DataAccess.ObjectBinding
{
    public class ObjectDataSource : System.ComponentModel.Component
    {
        public string Name { get; set; }
        public object DataSource { get; set; }
    }
}
