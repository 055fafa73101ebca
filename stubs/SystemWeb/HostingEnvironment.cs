// Stands in for System.Web.Hosting.HostingEnvironment (System.Web, .NET Framework only), read by TiamService.UpdateBasePath.
// Outside an ASP.NET host there is no application path, so it is null, as the real one is there.
namespace System.Web.Hosting
{
    public static class HostingEnvironment
    {
        public static string ApplicationPhysicalPath => null;
    }
}
