using System;

using Microsoft.SharePoint;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Runs code on a list or web re-opened under elevated privileges. The elevated site and web are
    /// not disposed: objects taken out of them (such as an SPFile) are read after the call.
    /// </summary>
    public static class SecurityUtility
    {
        public delegate void RunWithElevatedPrivilegesOnList(SPList list);

        public delegate void RunWithElevatedPrivilegesOnWeb(SPWeb web);

        public static void RunWithElevatedPrivileges(SPList list, RunWithElevatedPrivilegesOnList code)
        {
            Guid siteId = list.ParentWeb.Site.ID, webId = list.ParentWeb.ID, listId = list.ID;
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                code(new SPSite(siteId).OpenWeb(webId).Lists[listId]);
            });
        }

        public static void RunWithElevatedPrivileges(SPWeb web, RunWithElevatedPrivilegesOnWeb code)
        {
            Guid siteId = web.Site.ID, webId = web.ID;
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                code(new SPSite(siteId).OpenWeb(webId));
            });
        }
    }
}
