// Stand-in for DevExpress.XtraGrid (not served by any registry): the grid control AllevikReportDesigner uses to build grid layouts.
using System.ComponentModel;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    public class GridControl : Component
    {
        public GridView MainView { get; set; }
        public object DataSource { get; set; }
    }
}
