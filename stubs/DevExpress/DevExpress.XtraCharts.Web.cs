// Stand-in for DevExpress.XtraCharts.Web (not served by any registry): a plain chart control holding its settings.
using DevExpress.Web;
using DevExpress.XtraCharts;

namespace DevExpress.XtraCharts.Web
{
    public class PivotGridDataSourceOptions { public bool RetrieveDataByColumns { get; set; } = true; }
    public class WebChartControl : ASPxWebControl
    {
        public bool EnableClientSideAPI { get; set; }
        public object DataSource { get; set; }
        public SeriesTemplate SeriesTemplate { get; } = new SeriesTemplate();
        public PivotGridDataSourceOptions PivotGridDataSourceOptions { get; } = new PivotGridDataSourceOptions();
    }
}
