/*
 * Supplies the ASP.NET resource providers. Global resources go to the framework's built-in ResX
 * provider factory, which is looked up by reflection and created anew on every call. Page-local
 * resources get a LocalResXResourceProvider, which checks translated strings before falling back
 * to ResX.
 */
using System;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.Compilation;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Web.Routing;
using System.Diagnostics;

namespace user
{
    public class CSResourceProviderFactory : System.Web.Compilation.ResourceProviderFactory
    {
        public override IResourceProvider CreateGlobalResourceProvider(string classKey)
        {
            Debug.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "ExternalResourceProviderFactory.CreateGlobalResourceProvider({0})", classKey));

            // Use the ResX implementation that is provided by default in an ASP.NET website
            Type tResXProviderFactory =
                Assembly.GetAssembly(typeof(System.Web.Compilation.ResourceProviderFactory)).GetType(
                    "System.Web.Compilation.ResXResourceProviderFactory");
            // The factory type is resolved by its full name from the assembly that defines
            // ResourceProviderFactory, then instantiated with Activator.
            System.Web.Compilation.ResourceProviderFactory ResXProviderFactory =
                (System.Web.Compilation.ResourceProviderFactory)Activator.CreateInstance(tResXProviderFactory);

            return ResXProviderFactory.CreateGlobalResourceProvider(classKey);
        }


        public override IResourceProvider CreateLocalResourceProvider(string virtualPath)
        {
            return new LocalResXResourceProvider(virtualPath);
        }
    }


}
