/*
 * Styles Excel exports of a pivot grid: Configure hooks header, field value and cell events so
 * those items get a grey band in bold 9pt Tahoma, applied to the brick style.
 */
using System;
using System.Drawing;
using DevExpress.PivotGrid.Printing;
using DevExpress.Web.ASPxPivotGrid;
using DevExpress.XtraPivotGrid;

namespace Quantum.ReportDesigner
{
  public static class QuantumExcelExportStyle
  {
    static void Band(WebPrintAppearanceObject appearance)
    {
      appearance.BackColor = Color.FromArgb(217, 217, 217);
      appearance.ForeColor = Color.Black;
      appearance.Font = new DevExpress.Drawing.DXFont("Tahoma", 9f, DevExpress.Drawing.DXFontStyle.Bold);
    }
    public static void Configure(ASPxPivotGridExporter exporter)
    {
      exporter.CustomExportHeader += (s, e) => { Band(e.Appearance); e.ApplyAppearanceToBrickStyle = true; };
      exporter.CustomExportFieldValue += (s, e) => { Band(e.Appearance); e.ApplyAppearanceToBrickStyle = true; };
      exporter.CustomExportCell += (s, e) =>
      {
        // A cell is banded when its row or column value has any type other than Value, such as a
        // total.
        if ((e.RowValue != null && e.RowValue.ValueType != PivotGridValueType.Value) || (e.ColumnValue != null && e.ColumnValue.ValueType != PivotGridValueType.Value))
        {
          Band(e.Appearance);
          e.ApplyAppearanceToBrickStyle = true;
        }
      };
    }
  }
}
