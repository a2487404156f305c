/*
 * Holds the import contracts: PanoramaRow is a loosely typed row whose getters convert values with
 * the invariant culture, and the records carry rows, query settings and mapped output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace BrivoVel.Application;

public sealed record PanoramaPayload(PanoramaRow Row,IReadOnlyList<PanoramaRow> Lines,PanoramaRow Line,int Distributor,string Depot,string BankCode,string Reference,string SalesCode,int Type,int BalanceCode,int OperationType,int ReturnType,string PriceType,int Ordinal);
public sealed class PanoramaRow:Dictionary<string,object>{
    /// <summary>
    /// Null input starts an empty row; keys that differ only by case collide and throw on copy.
    /// </summary>
    public PanoramaRow(IDictionary<string,object>?values=null):base(values??new Dictionary<string,object>(),StringComparer.OrdinalIgnoreCase){}
    /// <summary>
    /// A missing key yields an empty string.
    /// </summary>
    public string Text(string key)=>Convert.ToString(this.GetValueOrDefault(key),CultureInfo.InvariantCulture)??"";
    /// <summary>
    /// A missing key counts as 0.
    /// </summary>
    public decimal Number(string key)=>Convert.ToDecimal(this.GetValueOrDefault(key)??0,CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing key gives DateTime.MinValue.
    /// </summary>
    public DateTime Date(string key)=>Convert.ToDateTime(this.GetValueOrDefault(key),CultureInfo.InvariantCulture);
}
public sealed record PanoramaQuery(int ParameterId,int Mode,DateTime Start,DateTime End,int ReturnType=0,int CollectionType=7,int OperationType=12,PanoramaImportOptions?Options=null);
public sealed record PanoramaMappedDocument(string Entity,int Version,IReadOnlyList<Dictionary<string,object?>>Items);
