// Stand-in for DevExpress.XtraReports.Security (not served by any registry): only the types that the project's files
// call. The stand-in report renderer runs no report scripts, whatever the mode.
namespace DevExpress.XtraReports.Security
{
    public enum ExecutionMode { Deny, Unrestricted }

    public class ScriptPermissionManager
    {
        public ScriptPermissionManager(ExecutionMode mode) { Mode = mode; }
        public ExecutionMode Mode { get; private set; }
        public static ScriptPermissionManager GlobalInstance { get; set; }
    }
}
