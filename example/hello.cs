/*
 * Script entry point that returns a greeting naming the running runtime version.
 */
using Geosoft.Desktop.GXNetX;

namespace Example
{
    public class Hello
    {
        public static string Run(CGX_NET hGX)
        {
            return string.Concat("Hello from a script, ", System.Environment.Version.ToString());
        }
    }
}
