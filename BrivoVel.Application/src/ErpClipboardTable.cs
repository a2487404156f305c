/*
 * Turns CRLF-separated lines of tab-separated text into a DataTable of strings, one row per line.
 * Empty text returns null, as does any ArgumentException or IndexOutOfRangeException raised while
 * building the table.
 */
namespace BrivoVel.Application;

using System.Data;
using Microsoft.VisualBasic;

public static class ErpClipboardTable {
    public static DataTable Parse(string text) {
        if (text == string.Empty) {
            return null;
        }
        try {
            DataTable table = new DataTable();
            string[] rows = Strings.Split(text, "\r\n", -1, CompareMethod.Text);
            for (int i = 0; i < rows.Length; i++) {
                string[] cells = Strings.Split(rows[i], "\t", -1, CompareMethod.Text);
                if (i == 0) {
                    for (int j = 0; j < cells.Length; j++) {
                        // The first line fixes the column count, and columns are named by
                        // position, such as "0Sutun" and "1Sutun".
                        table.Columns.Add(j.ToString() + "Sutun");
                    }
                }
                // A later line with fewer cells leaves its trailing columns unset, while a
                // trailing CRLF adds a final row whose first cell is empty.
                table.Rows.Add();
                for (int j = 0; j < cells.Length; j++) {
                    table.Rows[i][j] = cells[j];
                }
            }
            return table;
        } catch (ArgumentException) {
            return null;
        } catch (IndexOutOfRangeException) {
            return null;
        }
    }
}
