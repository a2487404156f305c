// Stand-in for DevExpress.Data.Filtering (not served by any registry): only the members AllevikReportDesigner calls.
namespace DevExpress.Data.Filtering
{
    /// <summary>Holds a criteria text as given; Parse of a blank text gives null.</summary>
    public class CriteriaOperator
    {
        readonly string text;
        CriteriaOperator(string text) { this.text = text; }
        public static CriteriaOperator Parse(string text) { return string.IsNullOrWhiteSpace(text) ? null : new CriteriaOperator(text.Trim()); }
        public override string ToString() { return text; }
        public override bool Equals(object obj) { var other = obj as CriteriaOperator; return other != null && other.text == text; }
        public override int GetHashCode() { return text.GetHashCode(); }
    }
}
