/*
 * Immutable record describing a saved report: an id, scope, version, name and description, the id
 * of the query it uses, HTML text, two flags, and arrays of report parameters and grants. Equality
 * compares the arrays by reference, and a with-expression shares them between copy and source.
 */
namespace BrivoVel.Server
{
    internal sealed record MobileReportSave
    {
        public int Id { get; init; }
        public string Scope { get; init; }
        public string Version { get; init; }
        public string Name { get; init; }
        public string Description { get; init; }
        /// <summary>
        /// A plain int, so it cannot be null. Nothing here checks that a query with this id exists.
        /// </summary>
        public int QueryId { get; init; }
        public string Html { get; init; }
        public bool Prepare { get; init; }
        public bool CustomerReport { get; init; }
        /// <summary>
        /// Holds the same element type as MobileQuerySave.Parameters, but the two records keep
        /// separate array references.
        /// </summary>
        public MobileReportParameter[] Parameters { get; init; }
        public MobileReportGrant[] Grants { get; init; }
        /// <summary>
        /// Copies each argument into the property of the same name without validation, so null text
        /// or arrays are kept as passed.
        /// </summary>
        public MobileReportSave(int Id, string Scope, string Version, string Name, string Description, int QueryId, 
                                string Html, bool Prepare, bool CustomerReport, MobileReportParameter[] Parameters, 
                                MobileReportGrant[] Grants)
        {
            this.Id = Id;
            this.Scope = Scope;
            this.Version = Version;
            this.Name = Name;
            this.Description = Description;
            this.QueryId = QueryId;
            this.Html = Html;
            this.Prepare = Prepare;
            this.CustomerReport = CustomerReport;
            this.Parameters = Parameters;
            this.Grants = Grants;
        }
        /// <summary>
        /// Returns all eleven properties in constructor order, so positional patterns and
        /// deconstruction match the constructor signature.
        /// </summary>
        public void Deconstruct(out int Id, out string Scope, out string Version, out string Name, out string Description, 
                                out int QueryId, out string Html, out bool Prepare, out bool CustomerReport, 
                                out MobileReportParameter[] Parameters, out MobileReportGrant[] Grants)
        {
            Id = this.Id;
            Scope = this.Scope;
            Version = this.Version;
            Name = this.Name;
            Description = this.Description;
            QueryId = this.QueryId;
            Html = this.Html;
            Prepare = this.Prepare;
            CustomerReport = this.CustomerReport;
            Parameters = this.Parameters;
            Grants = this.Grants;
        }
    }
}
