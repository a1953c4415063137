// Stand-in for the host program's library geogxnet.dll (it ships with the host, no registry serves it):
// only the members the bridge calls. The host's error list and debug log are standard error here.
using System;
using System.Windows.Forms;

namespace Geosoft.Desktop.GXNet
{
    public class CGX_NET
    {
    }
}

namespace GeoEngine.Core.GXNet
{
    public class CGXNETCore
    {
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CGXAttribute : Attribute
    {
    }
}

namespace Geosoft.Desktop.GXNetX
{
    public class CGX_NET : IDisposable
    {
        public IntPtr m_hGXX;

        public CGX_NET(IntPtr hGXX)
        {
            this.m_hGXX = hGXX;
        }

        public void Dispose()
        {
            this.m_hGXX = IntPtr.Zero;
        }
    }

    public static class CSYS
    {
        public static void Error(CGX_NET hGX, string pcFile, string pcModule, int iNumber)
        {
            Console.Error.WriteLine(string.Concat("Error ", pcModule, " ", iNumber.ToString()));
        }

        public static void ErrorTag(CGX_NET hGX, string pcTag, string pcText)
        {
            Console.Error.WriteLine(string.Concat("ErrorTag ", pcTag, " ", pcText));
        }

        public static void WriteDebugLog(CGX_NET hGX, string pcText)
        {
            Console.Error.WriteLine(string.Concat("DebugLog ", pcText));
        }
    }
}

namespace GeoEngine.Core.GXNetX.Windows
{
    public class ToolControl : UserControl
    {
    }
}
