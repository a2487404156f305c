/*
 * Immutable record holding a named function, a used flag, five string parameters and a company.
 * Two instances are equal when all eight properties are equal.
 */
namespace BrivoVel.Server
{
    internal sealed record MobileQueryFunction
    {
        public string Name { get; init; }
        public bool Used { get; init; }
        public string Param1 { get; init; }
        public string Param2 { get; init; }
        public string Param3 { get; init; }
        public string Param4 { get; init; }
        public string Param5 { get; init; }
        public string Company { get; init; }
        /// <summary>
        /// Copies each argument into the property of the same name without any checks, so null
        /// strings are stored as given.
        /// </summary>
        public MobileQueryFunction(string Name, bool Used, string Param1, string Param2, string Param3, 
                                   string Param4, string Param5, string Company)
        {
            this.Name = Name;
            this.Used = Used;
            this.Param1 = Param1;
            this.Param2 = Param2;
            this.Param3 = Param3;
            this.Param4 = Param4;
            this.Param5 = Param5;
            this.Company = Company;
        }
        /// <summary>
        /// Returns all eight properties in constructor order, so the record works with positional
        /// patterns and tuple-style deconstruction like a positional record.
        /// </summary>
        public void Deconstruct(out string Name, out bool Used, out string Param1, out string Param2, out string Param3, 
                                out string Param4, out string Param5, out string Company)
        {
            Name = this.Name;
            Used = this.Used;
            Param1 = this.Param1;
            Param2 = this.Param2;
            Param3 = this.Param3;
            Param4 = this.Param4;
            Param5 = this.Param5;
            Company = this.Company;
        }
    }
}
