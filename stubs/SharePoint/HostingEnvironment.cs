// Not SharePoint: this covers a Mono gap. Mono leaves System.Web.Hosting.HostingEnvironment.Impersonate()
// unimplemented (it throws NotImplementedException), and the column's settings editor calls it in OnInit.
// C# finds this class in the editor's enclosing namespace before the one imported with
// "using System.Web.Hosting;", so the editor reaches it unchanged. On Mono the process identity is
// already the one in use, so the returned scope does nothing.
using System;

namespace Jaldevex.ImageUploadColumn
{
    public static class HostingEnvironment
    {
        public static IDisposable Impersonate()
        {
            return new Scope();
        }

        private sealed class Scope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
