using Geosoft.Desktop.GXNetX;
using GeoEngine.Core.GXNet;
using GeoEngine.Core.GXNetX.Windows;
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Geosoft.Bridging.Tests
{
    /// <summary>
    /// The module that the tests hand to the bridge: the test assembly itself.
    /// </summary>
    public class TestModule
    {
        /// <summary>
        /// The attribute marks an entry point: FindEntryPoints is expected to list Echo and
        /// OpenTool but not Fail, which lacks it.
        /// </summary>
        [CGXAttribute]
        public static string Echo(CGX_NET hGX, string pcOption, string pcText)
        {
            // Run passes the wrapped handle first, then the command's option, then the extra
            // parameters, so option "option" and parameter " and text" give "option and text".
            return string.Concat(pcOption, pcText);
        }

        /// <summary>
        /// An instance method, so Run must create a TestModule before invoking it.
        /// </summary>
        [CGXAttribute]
        public ToolControl OpenTool(CGX_NET hGX)
        {
            // Returning a tool control makes Run record an open tool, which the DestroyTool test
            // checks.
            return new ToolControl();
        }

        public static void Fail(CGX_NET hGX)
        {
            // The failure theory expects this exception under number 10002, with the reason
            // "module failed.".
            throw new ApplicationException("Module failed.");
        }
    }

    public unsafe class GXNetBridgeTests : IDisposable
    {
        // A non-null GX context, so that errors go to the stand-in's error list and not to a message box.
        private static readonly void* g_pGXX = (void*)Marshal.AllocHGlobal(4);

        /// <summary>
        /// The test assembly's own file path is the library path in every module command.
        /// </summary>
        private static readonly string g_szModule = typeof(TestModule).Assembly.Location;

        private readonly StringWriter m_hErrors = new StringWriter();

        private readonly TextWriter m_hStandardError = Console.Error;

        /// <summary>
        /// A fresh folder per test instance; the "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string m_szFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        private readonly GXNetBridge m_pBridge = new GXNetBridge();

        public GXNetBridgeTests()
        {
            Console.SetError(this.m_hErrors);
            // Holds written scripts and compiled libraries until Dispose deletes it recursively.
            Directory.CreateDirectory(this.m_szFolder);
        }

        public void Dispose()
        {
            // Restored first, so that output from disposing the bridge goes to the real stream.
            Console.SetError(this.m_hStandardError);
            this.m_pBridge.Dispose();
            Directory.Delete(this.m_szFolder, true);
        }

        private string WriteSource(string pcName, string pcSource)
        {
            // The returned full path becomes the script part of a command string.
            string path = Path.Combine(this.m_szFolder, pcName);
            File.WriteAllText(path, pcSource);
            return path;
        }

        private object RunGx(string pcCmd, out bool bError, params object[] @params)
        {
            bool error;
            // An out parameter is a moveable variable whose address cannot be taken without fixed,
            // so the bridge gets the address of a local that is copied out afterwards.
            object result = this.m_pBridge.RunGxWithParams(g_pGXX, pcCmd, &error, @params);
            bError = error;
            return result;
        }

        [Fact]
        public void StartApplication_FirstCallSetsCulturesAndStartsOneMessageThread()
        {
            // Called twice: the second call must keep the thread that the first one started.
            GXNetBridge.StartApplication();
            Thread thread = GXNetBridge.g_hMessageThread;
            GXNetBridge.StartApplication();
            try
            {
                Assert.Same(thread, GXNetBridge.g_hMessageThread);
                Assert.Equal("GeosoftMessageContextThread", thread.Name);
                Assert.True(thread.IsAlive);
                Assert.True(thread.IsBackground);
                // The message loop's context is built without blocking, so Application.Run is entered.
                Thread builder = new Thread(() => Activator.CreateInstance(typeof(GXNetBridge).Assembly.GetType("MessageContext"), true));
                builder.IsBackground = true;
                builder.Start();
                // Join returns false when the constructor is still running after five seconds, so
                // a blocking context fails the test instead of hanging it.
                Assert.True(builder.Join(5000));
                // The calling thread's culture is expected to be invariant after StartApplication.
                Assert.Equal(CultureInfo.InvariantCulture, Thread.CurrentThread.CurrentCulture);
            }
            finally
            {
                // Ends the message loop even when an assertion fails; Join waits until the thread
                // is gone.
                thread.Abort();
                thread.Join();
            }
        }

        [Fact]
        public void FindEntryPoints_ListsMarkedMethodsOfTheDeclaringClass()
        {
            sbyte* szEntryList = stackalloc sbyte[256];
            Assert.Equal(0, this.m_pBridge.FindEntryPoints(g_pGXX, g_szModule, szEntryList, 256));
            // Each entry is "(class;method)" followed by "|", including the last, and the 256-byte
            // buffer holds the whole list.
            Assert.Equal("(Geosoft.Bridging.Tests.TestModule;Echo)|(Geosoft.Bridging.Tests.TestModule;OpenTool)|", new string(szEntryList));
        }

        [Fact]
        public void FindEntryPoints_UnreadableLibraryReturns1AndReports()
        {
            string missing = Path.Combine(this.m_szFolder, "Missing.dll");
            sbyte* szEntryList = stackalloc sbyte[16];
            Assert.Equal(1, this.m_pBridge.FindEntryPoints(g_pGXX, missing, szEntryList, 16));
            Assert.Equal("", new string(szEntryList));
            // The report puts the library path under tag %1.
            Assert.Contains(string.Concat("ErrorTag %1 Finding entry points for dll ", missing), this.m_hErrors.ToString());
        }

        [Fact]
        public void RunGxWithParams_LibraryCommandPassesOptionThenParams()
        {
            bool error;
            // The third field in the parentheses is the option passed to the method.
            object result = this.RunGx(string.Concat(g_szModule, "(Geosoft.Bridging.Tests.TestModule;Echo;option)"), out error, " and text");
            Assert.False(error);
            Assert.Equal("option and text", result);
        }

        [Theory]
        [InlineData("", "10000", "missing qualifiers in command string: ")]
        [InlineData("(Geosoft.Bridging.Tests.TestModule)", "10000", "incorrect number of parameters in command string: ")]
        [InlineData("(Geosoft.Bridging.Tests.Missing;Echo)", "10000", "unable to find public class Geosoft.Bridging.Tests.Missing")]
        [InlineData("(Geosoft.Bridging.Tests.TestModule;Missing)", "10000", "unable to find public method Missing")]
        [InlineData("(Geosoft.Bridging.Tests.TestModule;Fail)", "10002", "module failed.")]
        public void RunGxWithParams_FailureIsReportedAndSetsError(string pcQualifiers, string pcNumber, string pcReason)
        {
            bool error;
            object result = this.RunGx(string.Concat(g_szModule, pcQualifiers), out error);
            Assert.True(error);
            // A failed command returns null and sets the error flag.
            Assert.Null(result);
            // The Error line names the bridge library and the number, and tag %2 carries the
            // reason.
            Assert.Contains(string.Concat("Error OMDotNetBridge.dll ", pcNumber), this.m_hErrors.ToString());
            Assert.Contains(string.Concat("ErrorTag %2 ", pcReason), this.m_hErrors.ToString());
        }

        [Fact]
        public void RunGxWithParams_ScriptCommandRunsAndLogsWarnings()
        {
            // The unreachable "return null" draws a compiler warning, so a successful script still
            // produces a 31851 report with its path under %1 and a debug log line.
            string script = this.WriteSource("Script.cs", "namespace Scripts { public class Script { public static string Run(Geosoft.Desktop.GXNetX.CGX_NET hGX, int iValue) { return string.Concat(\"script \", iValue); return null; } } }");
            bool error;
            // The empty first field marks a script command; the parameter 7 follows the wrapped
            // handle, matching Run's signature.
            object result = this.RunGx(string.Concat(script, "(;Scripts.Script;Run)"), out error, 7);
            Assert.False(error);
            Assert.Equal("script 7", result);
            Assert.Contains(string.Concat("Error OMDotNetBridge.dll 31851", Environment.NewLine, "ErrorTag %1 ", script), this.m_hErrors.ToString());
            Assert.Contains("DebugLog ", this.m_hErrors.ToString());
        }

        [Fact]
        public void RunGxWithParams_ScriptCompileErrorIsReportedAs31850()
        {
            // The extension is not .cs, yet the source is still compiled as C#; the missing
            // initializer on the second line is a compile error.
            string script = this.WriteSource("Broken.geoscript", "public class Broken {\n int m_iValue = ; }");
            bool error;
            Assert.Null(this.RunGx(string.Concat(script, "(;Broken;Run)"), out error));
            Assert.True(error);
            // Tag %2 is expected to be 2, the line that holds the broken initializer.
            Assert.Contains(string.Concat("Error OMDotNetBridge.dll 31850", Environment.NewLine, "ErrorTag %1 ", script, Environment.NewLine, "ErrorTag %2 2", Environment.NewLine, "ErrorTag %3 "), this.m_hErrors.ToString());
            // C# compiler error codes begin with "CS".
            Assert.Contains("ErrorTag %4 CS", this.m_hErrors.ToString());
            Assert.Contains("ErrorTag %5 ", this.m_hErrors.ToString());
        }

        [Fact]
        public void RunOnTheFlyGx_CompilesAllSourceFiles()
        {
            // Main calls Helper from the other file, so compiling only the first source would
            // fail.
            string[] sources = new string[]
            {
                this.WriteSource("Main.cs", "public class Main { public static string Run(Geosoft.Desktop.GXNetX.CGX_NET hGX) { return Helper.Text(); } }"),
                this.WriteSource("Helper.cs", "public class Helper { public static string Text() { return \"from helper\"; } }")
            };
            bool error;
            // With the flag false, the entries are file paths, and the count tells how many to
            // compile.
            Assert.Equal("from helper", this.m_pBridge.RunOnTheFlyGx(g_pGXX, "", sources, sources.Length, "Main", "Run", false, &error));
            Assert.False(error);
        }

        [Fact]
        public void RunOnTheFlyGx_CompilesSourceTextWhenSrcIsSet()
        {
            string[] sources = new string[] { "public class Text { public static string Run(Geosoft.Desktop.GXNetX.CGX_NET hGX) { return \"from text\"; } }" };
            bool error;
            // With the flag true, the same array holds source text instead of paths.
            Assert.Equal("from text", this.m_pBridge.RunOnTheFlyGx(g_pGXX, "", sources, sources.Length, "Text", "Run", true, &error));
            Assert.False(error);
        }

        [Fact]
        public void SetModulePaths_DependencyInModuleFolderLoads()
        {
            string dependency = Path.Combine(this.m_szFolder, "Dep.dll");
            // Mod.dll sits in a subfolder, away from the Dep.dll it references, so Dep can be
            // found only through the module folder.
            string library = Path.Combine(this.m_szFolder, "library", "Mod.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(library));
            CSharpCodeProvider compiler = new CSharpCodeProvider();
            // An empty error list means the library compiled.
            Assert.Empty(compiler.CompileAssemblyFromSource(new CompilerParameters(new string[0], dependency), "public class Dep { public static string Value() { return \"from Dep\"; } }").Errors);
            // Run takes object, so it accepts the wrapped handle that non-host libraries receive.
            Assert.Empty(compiler.CompileAssemblyFromSource(new CompilerParameters(new string[] { dependency }, library), "public class Mod { public static string Run(object hGX) { return Dep.Value(); } }").Errors);
            GXNetBridge.SetModulePaths(this.m_szFolder);
            bool error;
            // Two fields, class and method, with no option.
            Assert.Equal("from Dep", this.RunGx(string.Concat(library, "(Mod;Run)"), out error));
            Assert.False(error);
        }

        [Fact]
        public void DestroyTool_DestroysTheOpenedToolAndFreesItsRecord()
        {
            bool error;
            this.RunGx(string.Concat(g_szModule, "(Geosoft.Bridging.Tests.TestModule;OpenTool)"), out error);
            ToolControl control = this.m_pBridge.m_pCtl;
            Assert.False(error);
            Assert.Equal("Geosoft.Bridging.Tests.TestModule", this.m_pBridge.m_szToolName);
            // Pointers cannot be generic type arguments, so the null checks compare and assert on
            // a bool.
            Assert.True(this.m_pBridge.m_pBridge != null);
            this.m_pBridge.DestroyTool();
            Assert.True(control.IsDisposed);
            Assert.Null(this.m_pBridge.m_pCtl);
            Assert.True(this.m_pBridge.m_pBridge == null);
            // Destroying the tool should report nothing to the error stream.
            Assert.Equal("", this.m_hErrors.ToString());
        }
    }
}
