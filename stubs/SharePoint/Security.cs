// Stands in for SharePoint 2010's object model: the code-access attribute of Microsoft.SharePoint.Security,
// and the namespaces the code imports without using anything from them.
using System;
using System.Security;
using System.Security.Permissions;

namespace Microsoft.SharePoint.Security
{
    [Serializable]
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    public sealed class SharePointPermissionAttribute : CodeAccessSecurityAttribute
    {
        public SharePointPermissionAttribute(SecurityAction action) : base(action)
        {
        }

        public bool ObjectModel { get; set; }

        /// <summary>Demands nothing: the stand-in runs fully trusted (and Mono does not check link demands).</summary>
        public override IPermission CreatePermission()
        {
            return new SecurityPermission(PermissionState.None);
        }
    }
}

namespace Microsoft.SharePoint.Administration.Health
{
    internal static class Placeholder
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    internal static class Placeholder
    {
    }
}

namespace Microsoft.SharePoint.Workflow
{
    internal static class Placeholder
    {
    }
}
