// Stand-in for ITfoxtec.Identity.Saml2.MvcCore: a path relative to the content root made absolute.
using System.IO;
using Microsoft.AspNetCore.Hosting;

namespace ITfoxtec.Identity.Saml2.MvcCore
{
    public static class HostingEnvironmentExtensions
    {
        public static string MapToPhysicalFilePath(this IWebHostEnvironment environment, string contentPath)
        {
            return Path.Combine(environment.ContentRootPath, contentPath);
        }
    }
}
