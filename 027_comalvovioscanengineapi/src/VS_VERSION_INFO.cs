using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace com.alvovio.scanengine.api
{
    /// <summary>
    /// Strongly typed access to the version strings held in the assembly resources.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class VS_VERSION_INFO
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal VS_VERSION_INFO()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager temp = new ResourceManager("com.alvovio.scanengine.api.VS_VERSION_INFO", typeof(VS_VERSION_INFO).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string VER_NUM_BUILD
        {
            get
            {
                return ResourceManager.GetString("VER_NUM_BUILD", resourceCulture);
            }
        }

        internal static string VER_NUM_MAJOR
        {
            get
            {
                return ResourceManager.GetString("VER_NUM_MAJOR", resourceCulture);
            }
        }

        internal static string VER_NUM_MINOR
        {
            get
            {
                return ResourceManager.GetString("VER_NUM_MINOR", resourceCulture);
            }
        }

        internal static string VER_NUM_TEENY
        {
            get
            {
                return ResourceManager.GetString("VER_NUM_TEENY", resourceCulture);
            }
        }
    }
}
