// Stand-in for DevExpress.Drawing.Printing (not served by any registry): only the types that the project's files call.
namespace DevExpress.Drawing.Printing
{
    public enum DXPaperKind { Custom, Letter, A3, A4, A5 }
}
