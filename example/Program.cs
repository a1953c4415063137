using System;

namespace Geosoft.Bridging.Example
{
    /// <summary>
    /// Plays the host program's part: ExampleHost MODULEFOLDER [COMMAND | LIBRARY]...
    /// A command with '(' is run and its result printed; a bare library gets its entry points listed.
    /// </summary>
    internal static class Program
    {
        private static unsafe int Main(string[] args)
        {
            const int iEntryListSize = 4096;
            sbyte* szEntryList = stackalloc sbyte[iEntryListSize];
            // The bridge only passes the GX context on, so any non-null pointer stands in for it.
            int iGXX = 0;
            bool bError = false;
            GXNetBridge.StartApplication();
            GXNetBridge.SetModulePaths(args[0]);
            GXNetBridge bridge = new GXNetBridge();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].IndexOf('(') > -1)
                {
                    object result = bridge.RunGxWithParams(&iGXX, args[i], &bError, null);
                    Console.WriteLine(string.Concat(args[i], " returned ", result, bError ? " with an error" : ""));
                }
                else
                {
                    bridge.FindEntryPoints(&iGXX, args[i], szEntryList, iEntryListSize);
                    Console.WriteLine(string.Concat(args[i], " entry points: ", new string(szEntryList)));
                }
            }
            bridge.DestroyTool();
            bridge.Dispose();
            return bError ? 1 : 0;
        }
    }
}
