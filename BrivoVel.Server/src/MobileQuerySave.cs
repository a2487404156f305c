/*
 * Immutable record describing a saved query: an id, scope, version and name, three query texts, an
 * optional report type, a data-member flag, and arrays of report parameters and query functions.
 * Record equality compares the two arrays by reference, not by their contents, so two saves with
 * matching parameter lists are unequal unless they share the same array instances.
 */
using System;

namespace BrivoVel.Server
{
    internal sealed record MobileQuerySave
    {
        public int Id { get; init; }
        public string Scope { get; init; }
        public string Version { get; init; }
        public string Name { get; init; }
        public string Query { get; init; }
        public string Query2 { get; init; }
        public string Query3 { get; init; }
        /// <summary>
        /// Null means no report type was given; Nullable&lt;int&gt; is the same type as int?.
        /// </summary>
        public Nullable<int> ReportType { get; init; }
        public bool DataMember { get; init; }
        /// <summary>
        /// A with-expression copies only this reference, so the copy and the source share one
        /// array, and changing an element through either one is seen by both.
        /// </summary>
        public MobileReportParameter[] Parameters { get; init; }
        public MobileQueryFunction[] Functions { get; init; }
        /// <summary>
        /// Stores each argument unchecked in the property of the same name, so null arrays stay
        /// null.
        /// </summary>
        public MobileQuerySave(int Id, string Scope, string Version, string Name, string Query, string Query2, 
                               string Query3, Nullable<int> ReportType, bool DataMember, 
                               MobileReportParameter[] Parameters, MobileQueryFunction[] Functions)
        {
            this.Id = Id;
            this.Scope = Scope;
            this.Version = Version;
            this.Name = Name;
            this.Query = Query;
            this.Query2 = Query2;
            this.Query3 = Query3;
            this.ReportType = ReportType;
            this.DataMember = DataMember;
            this.Parameters = Parameters;
            this.Functions = Functions;
        }
        /// <summary>
        /// Returns all eleven properties in constructor order, for positional patterns and
        /// deconstruction.
        /// </summary>
        public void Deconstruct(out int Id, out string Scope, out string Version, out string Name, out string Query, 
                                out string Query2, out string Query3, out Nullable<int> ReportType, out bool DataMember, 
                                out MobileReportParameter[] Parameters, out MobileQueryFunction[] Functions)
        {
            Id = this.Id;
            Scope = this.Scope;
            Version = this.Version;
            Name = this.Name;
            Query = this.Query;
            Query2 = this.Query2;
            Query3 = this.Query3;
            ReportType = this.ReportType;
            DataMember = this.DataMember;
            Parameters = this.Parameters;
            Functions = this.Functions;
        }
    }
}
