// Stand-in for DevExpress.Security.Resources (not served by any registry): only the types that the project's files
// call. The stand-in workbook and report code loads no outside resources, so the rules are only kept.
namespace DevExpress.Security.Resources
{
    public enum AccessPermission { Allow, Deny }

    public abstract class AccessRule
    {
        protected AccessRule(AccessPermission permission) { Permission = permission; }
        public AccessPermission Permission { get; private set; }
    }

    public class DirectoryAccessRule : AccessRule { public DirectoryAccessRule(AccessPermission permission) : base(permission) { } }
    public class UrlAccessRule : AccessRule { public UrlAccessRule(AccessPermission permission) : base(permission) { } }

    public class AccessSettings
    {
        public static readonly AccessSettings DataResources = new AccessSettings();
        public AccessRule[] Rules { get; private set; }
        public void SetRules(params AccessRule[] rules) { Rules = rules; }
    }
}
