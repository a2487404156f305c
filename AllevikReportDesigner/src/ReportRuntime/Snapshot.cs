/*
 * Plain data shapes for a snapshot: tables with named, typed columns and rows of JSON tokens keyed
 * by string, plus report and Excel metadata.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quantum.ReportRuntime
{
  public sealed class Column { public string Name; public string Type; }
  public sealed class Table { public string Name; public List<Column> Columns; public List<Dictionary<string,JToken>> Rows; }
  public sealed class Snapshot { public string DataSetName; public string DataMember; public string ReportClass; public List<Table> Tables; public Dictionary<string,string> ExcelInfo; }
}
