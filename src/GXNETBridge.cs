/*
 * Runs .NET code for a native GX caller: a command string names a DLL, .cs or .geoscript file plus
 * a class and method, and the bridge loads or compiles that assembly and hands the call to Run.
 * The run and lookup entry points first store the caller's GX context in m_pGXX, which
 * RegisterError uses to report failures through CSYS, or through a message box when no context is
 * set. FindEntryPoints lists attribute-tagged methods in the same "(Class;Method)" form that
 * RunGxWithParams parses. Static state is shared by all instances: StartApplication starts one
 * background message-loop thread on its first call, and SetModulePaths installs an assembly
 * resolver for a module folder. DestroyTool releases the tool control and the native bridge
 * structure.
 */
using Geosoft.Desktop.GXNetX;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GeoEngine.Core.GXNetX.Windows;
using GeoEngine.Core.GXNetX;
using System.Runtime.InteropServices;

namespace Geosoft.Bridging
{
    public partial class GXNetBridge : IDisposable
    {
        /// <summary>
        /// The one thread running the shared Windows Forms message loop; StartApplication creates
        /// it only while this is null, so later starts reuse it.
        /// </summary>
        public static Thread g_hMessageThread;
        /// <summary>
        /// Counts StartApplication calls; culture setup and the thread start happen only when the
        /// count reaches 1.
        /// </summary>
        public static int g_iStartAppRefCount;

        /// <summary>
        /// Native structure that DestroyTool passes to DeleteBridge and then nulls, so a second
        /// DestroyTool skips it.
        /// </summary>
        public unsafe _GXNetToolBridge* m_pBridge;

        /// <summary>
        /// Named in DestroyTool's error texts; empty until set.
        /// </summary>
        public string m_szToolName;

        /// <summary>
        /// GX context of the current call; RegisterError reports through CSYS only while this is
        /// non-null.
        /// </summary>
        public unsafe void* m_pGXX;

        /// <summary>
        /// Assembly handed to Run: FindEntryPoints reads it right after LoadAssembly, and
        /// RunOnTheFlyGxWithParams replaces it with the freshly compiled assembly.
        /// </summary>
        public Assembly m_hAssembly;

        /// <summary>
        /// Folder that ResolveAssemblyEventHandler searches; set by SetModulePaths.
        /// </summary>
        public static string g_VoxiModulePath;

        /// <summary>
        /// Tool control whose native window DestroyTool destroys before disposing it.
        /// </summary>
        public ToolControl m_pCtl;

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hWnd);

        /// <summary>
        /// Starts with no GX context, so errors raised before any entry point runs go to a message
        /// box.
        /// </summary>
        public unsafe GXNetBridge()
        {
            this.m_szToolName = "";
            this.m_pGXX = null;
            this.m_hAssembly = null;
        }

        /// <summary>
        /// Splits the command at its last '(' into target and qualifiers. Example:
        /// "C:\t\tool.dll(Ns.Tool;Run)" gives target "C:\t\tool.dll" and qualifiers
        /// "(Ns.Tool;Run)", which split into "", "Ns.Tool", "Run", "" (4 parts); adding ";opt"
        /// before the ")" gives 5 parts with parts[3] = "opt". Returns Run's result, or null with
        /// *bError true after any exception.
        /// </summary>
        public unsafe object RunGxWithParams(void* pGXX, string pcCmd, bool* bError, object[] @params)
        {
            string[] parts;
            string target;
            char[] separators;
            object result = null;
            *bError = false;
            this.m_pGXX = pGXX;
            try
            {
                // Taking the last '(' keeps any earlier '(' in a folder name inside the target
                // path.
                int qualifierStart = pcCmd.LastIndexOf('(');
                if (qualifierStart == -1)
                {
                    throw new ApplicationException(string.Concat("Missing qualifiers in command string: ", pcCmd));
                }
                target = pcCmd.Substring(0, qualifierStart);
                string qualifiers = pcCmd.Substring(qualifierStart);
                separators = new char[] { '(', ')', ';' };
                // The leading '(' and trailing ')' produce empty first and last parts, so the
                // class name sits at index 1.
                parts = qualifiers.Split(separators);
                if (parts == null)
                {
                    throw new ApplicationException(string.Concat("incorrect number of parameters in command string: ", pcCmd));
                }
                int length = parts.Length;
                // The extension test ignores case, so ".DLL" also takes this branch.
                if ((length == 4 || length == 5) && string.Compare(Path.GetExtension(target), ".dll", true) == 0)
                {
                    bool isGeoGxNet = false;
                    string className = parts[1];
                    string methodName = parts[2];
                    string option = null;
                    if (parts.Length == 5)
                    {
                        option = parts[3];
                    }
                    this.LoadAssembly(target);
                    // Compares only the file name, ignoring folder and case, to set the flag
                    // passed to Run.
                    isGeoGxNet = string.Compare(Path.GetFileName(target), "geogxnet.dll", true) == 0;
                    result = this.Run(className, methodName, isGeoGxNet, bError, @params, target, option);
                }
                else if (parts.Length != 5 || string.Compare(Path.GetExtension(target), ".geoscript", true) != 0 && string.Compare(Path.GetExtension(target), ".cs", true) != 0)
                {
                    throw new ApplicationException(string.Concat("incorrect number of parameters in command string: ", pcCmd));
                }
                else
                {
                    // For scripts the parts are read as libraries, class and method:
                    // "a.cs(libs;Ns.Tool;Run)" gives "libs", "Ns.Tool" and "Run". The file is
                    // compiled from disk, since bSrc is false.
                    string[] sourceFiles = new string[] { target };
                    result = this.RunOnTheFlyGxWithParams(this.m_pGXX, parts[1], sourceFiles, sourceFiles.Length, parts[2], parts[3], false, bError, @params);
                }
            }
            catch (Exception exception)
            {
                // The exception is reported and swallowed; the caller learns of it only through
                // *bError and a null result.
                this.RegisterError(pcCmd, this.GetExceptionMessage(exception));
                *bError = true;
            }
            return result;
        }

        public unsafe void RunGx(void* pGXX, string pcCmd, bool* bError)
        {
            // Same parsing and dispatch with no arguments; the method's return value is dropped.
            this.RunGxWithParams(pGXX, pcCmd, bError, null);
        }

        /// <summary>
        /// Writes entries such as "(Ns.Tool;Run)|(Ns.Tool;Stop)|" into the caller's buffer, bounded
        /// by iEntryListSize; returns 0 on success and 1 on failure.
        /// </summary>
        public unsafe int FindEntryPoints(void* pGXX, string pcDll, sbyte* szEntryList, int iEntryListSize)
        {
            int result = 0;
            StringBuilder entries = new StringBuilder();
            this.m_pGXX = pGXX;
            try
            {
                this.LoadAssembly(pcDll);
                Type[] types = this.m_hAssembly.GetTypes();
                if (types == null)
                {
                    throw new ApplicationException(string.Concat("unable to retrieve list of methods in assembly ", pcDll));
                }
                else
                {
                    for (int i = 0; i < types.Length; i++)
                    {
                        Type type = types[i];
                        if (type.IsPublic && type.IsClass)
                        {
                            MethodInfo[] methods = type.GetMethods();
                            for (int j = 0; j < methods.Length; j++)
                            {
                                object[] customAttributes = null;
                                MethodInfo methodInfo = methods[j];
                                // The DeclaringType test drops inherited methods, such as those
                                // from object, so only methods declared by the class itself are
                                // listed.
                                if (methodInfo.IsPublic && methodInfo.DeclaringType.Equals(type))
                                {
                                    customAttributes = methodInfo.GetCustomAttributes(false);
                                    for (int k = 0; k < customAttributes.Length; k++)
                                    {
                                        // The attribute is matched by its full type name as a
                                        // string, not by type identity.
                                        if (string.Compare(customAttributes[k].GetType().FullName, "GeoEngine.Core.GXNet.CGXAttribute") == 0)
                                        {
                                            entries.Append("(");
                                            entries.Append(type.FullName);
                                            entries.Append(";");
                                            entries.Append(methodInfo.Name);
                                            entries.Append(")|");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                this.RegisterError(string.Concat("Finding entry points for dll ", pcDll), this.GetExceptionMessage(exception));
                result = 1;
            }
            // Runs after the catch, so on failure the buffer still receives the entries gathered
            // before the exception.
            this.StringToUTF8(entries.ToString(), szEntryList, iEntryListSize);
            return (result);
        }


        /// <summary>
        /// Compiles the given sources in memory and runs pcClass.pcMethod from the result; compiler
        /// errors are reported through CSYS and give a null result with *bError true.
        /// </summary>
        public unsafe object RunOnTheFlyGxWithParams(void* pGXX, string pcLibraries, string[] pcSource, int iNumSourceFiles, string pcClass, string pcMethod, bool bSrc, bool* bError, object[] @params)
        {
            CompilerError error;
            bool firstWarning = true;
            CompilerResults compilerResult = null;
            string[] references = new string[] { "System.dll", "System.Windows.Forms.dll" };
            *bError = false;
            this.m_pGXX = pGXX;
            try
            {
                CompilerParameters compilerParameter = new CompilerParameters()
                {
                    GenerateInMemory = true,
                    TreatWarningsAsErrors = false,
                    WarningLevel = 3
                };
                compilerParameter.ReferencedAssemblies.AddRange(references);
                // The instances serve only to locate the assemblies defining these types; their
                // file locations become references, so scripts can use the GX types.
                Assembly coreAssembly = Assembly.GetAssembly((new GeoEngine.Core.GXNet.CGXNETCore()).GetType());
                compilerParameter.ReferencedAssemblies.Add(coreAssembly.Location);
                Assembly gxNetAssembly = Assembly.GetAssembly((new Geosoft.Desktop.GXNet.CGX_NET()).GetType());
                compilerParameter.ReferencedAssemblies.Add(gxNetAssembly.Location);
                Microsoft.CSharp.CSharpCodeProvider compiler = new Microsoft.CSharp.CSharpCodeProvider();
                // bSrc chooses whether pcSource holds file paths or source text.
                if (!bSrc)
                {
                    compilerResult = compiler.CompileAssemblyFromFile(compilerParameter, pcSource);
                }
                else
                {
                    compilerResult = compiler.CompileAssemblyFromSource(compilerParameter, pcSource);
                }
            }
            catch (Exception exception)
            {
                // Failures while setting up or running the compiler are reported under
                // "Class.Method" with a ": " prefix on the reason.
                this.RegisterError(string.Concat(pcClass, ".", pcMethod), string.Concat(": ", this.GetExceptionMessage(exception)));
                *bError = true;
                return null;
            }

            // Errors holds warnings too, so each entry is checked in order.
            if (compilerResult.Errors.Count != 0)
            {
                CGX_NET gx = new CGX_NET(new IntPtr(this.m_pGXX));
                for (int i = 0; i < compilerResult.Errors.Count; i++)
                {
                    error = compilerResult.Errors[i];
                    // The first real error is reported as message 31850, tagged with file, line,
                    // column, number and text, and ends the call: later errors go unreported and
                    // nothing is run.
                    if (!error.IsWarning)
                    {
                        CSYS.Error(gx, "", "OMDotNetBridge.dll", 31850);
                        CSYS.ErrorTag(gx, "%1", error.FileName);
                        CSYS.ErrorTag(gx, "%2", error.Line.ToString());
                        CSYS.ErrorTag(gx, "%3", error.Column.ToString());
                        CSYS.ErrorTag(gx, "%4", error.ErrorNumber);
                        CSYS.ErrorTag(gx, "%5", error.ErrorText);
                        gx.Dispose();
                        *bError = true;
                        return null;
                    }
                    // CS0219 (variable assigned but never used) is skipped. Other warnings go to
                    // the debug log, and the first also raises message 31851 naming its file; two
                    // CS0168 warnings give one 31851 and two log lines.
                    if (error.ErrorNumber.CompareTo("CS0219") != 0)
                    {
                        if (firstWarning)
                        {
                            firstWarning = false;
                            CSYS.Error(gx, "", "OMDotNetBridge.dll", 31851);
                            CSYS.ErrorTag(gx, "%1", error.FileName);
                        }
                        CSYS.WriteDebugLog(gx, string.Format("{0}({1},{2}): warning {3}: {4}", new object[] { error.FileName, error.Line.ToString(), error.Column.ToString(), error.ErrorNumber, error.ErrorText }));
                    }
                }
                gx.Dispose();
            }
            // Reached only with warnings or no diagnostics; Run then looks up the class in the
            // compiled code, with no DLL path or option.
            this.m_hAssembly = compilerResult.CompiledAssembly;
            return this.Run(pcClass, pcMethod, false, bError, @params, null, null);
        }

        public unsafe object RunOnTheFlyGx(void* pGXX, string pcLibraries, string[] pcSource, int iNumSourceFiles, string pcClass, string pcMethod, bool bSrc, bool* bError)
        {
            // Same compile-and-run with no arguments for the method.
            return this.RunOnTheFlyGxWithParams(pGXX, pcLibraries, pcSource, iNumSourceFiles, pcClass, pcMethod, bSrc, bError, null);
        }

        /// <summary>
        /// Each release sits in its own try, so a failure destroying the control still lets the
        /// bridge structure be deleted; the nulled fields make repeated calls do nothing.
        /// </summary>
        public unsafe void DestroyTool()
        {
            try
            {
                if (this.m_pCtl != null)
                {
                    DestroyWindow(this.m_pCtl.Handle);
                    this.m_pCtl.Dispose();
                    this.m_pCtl = null;
                }
            }
            catch (Exception exception)
            {
                this.RegisterError(string.Concat("Destruction of tool control ", this.m_szToolName), this.GetExceptionMessage(exception));
            }
            try
            {
                if (this.m_pBridge != null)
                {
                    this.DeleteBridge(this.m_pBridge);
                    this.m_pBridge = null;
                }
            }
            catch (Exception exception)
            {
                this.RegisterError(string.Concat("Destruction of internal tool structure for ", this.m_szToolName), this.GetExceptionMessage(exception));
            }
        }

        /// <summary>
        /// Releases nothing here; derived classes may override it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Standard dispose pattern: Dispose(true), then finalization is suppressed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call (count going from 0 to 1) sets the invariant culture, enables visual
        /// styles and starts the message thread; later calls only increment the count.
        /// </summary>
        public static void StartApplication()
        {
            try
            {
                GXNetBridge.g_iStartAppRefCount = GXNetBridge.g_iStartAppRefCount + 1;
                if (GXNetBridge.g_iStartAppRefCount == 1)
                {
                    Application.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                    Application.EnableVisualStyles();
                    Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                    Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                    if (GXNetBridge.g_hMessageThread == null)
                    {
                        // A background thread does not keep the process alive once all foreground
                        // threads have ended.
                        GXNetBridge.g_hMessageThread = new Thread(new ThreadStart(GXNetBridge.BeginMessageLoop));
                        GXNetBridge.g_hMessageThread.Name = "GeosoftMessageContextThread";
                        GXNetBridge.g_hMessageThread.IsBackground = true;
                        // The cultures are set before Start so the loop runs under the invariant
                        // culture from its first message.
                        GXNetBridge.g_hMessageThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                        GXNetBridge.g_hMessageThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
                        GXNetBridge.g_hMessageThread.Start();
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures are shown in a message box, not rethrown to the caller.
                MessageBox.Show(string.Concat("Unable to initialize .NET subsystem", exception.Message), "OMDotNetBridge.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        public static void SetModulePaths(string pcModulePath)
        {
            try
            {
                // ResolveAssemblyEventHandler builds its paths from this folder.
                GXNetBridge.g_VoxiModulePath = pcModulePath;
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(GXNetBridge.ResolveAssemblyEventHandler);
            }
            catch (Exception exception)
            {
                MessageBox.Show(string.Concat("Unable to initialize .NET subsystem", exception.Message), "OMDotNetBridge.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }


        public static Assembly ResolveAssemblyEventHandler(object sender, ResolveEventArgs args)
        {
            string path;
            Assembly result;
            string name;
            if (args.Name.IndexOf(",") > -1)
            {
                name = args.Name.Substring(0, args.Name.IndexOf(","));
            }
            else
            {
                name = args.Name;
            }
            // GetFileName drops any folder part of the requested name, so the lookup stays inside
            // the module folder.
            path = Path.Combine(GXNetBridge.g_VoxiModulePath, Path.GetFileName(name));
            if (!path.EndsWith(".dll"))
            {
                path = string.Concat(path, ".dll");
            }
            if (!File.Exists(path))
            {
                return null;
            }
            else
            {
                Assembly loaded = Assembly.LoadFrom(path);
                // The loaded assembly is returned only when its full name is the requested one.
                // When the names differ, the result is null.
                if (string.Compare(loaded.FullName, args.Name) == 0)
                {
                    result = loaded;
                }
                else
                {
                    result = null;
                }
                return result;
            }
        }

        /// <summary>
        /// Does nothing for an empty reason. With a GX context it raises a CSYS error, picking the
        /// message by whether the reason already ends in a period, tagged with what failed and why;
        /// otherwise it shows "X failed because y".
        /// </summary>
        public unsafe void RegisterError(string pcWhat, string pcReason)
        {
            if (pcReason.Length > 0)
            {
                bool showMessage = true;
                string reason;
                if (this.m_pGXX != null)
                {
                    try
                    {
                        CGX_NET gx = new CGX_NET(new IntPtr(this.m_pGXX));
                        if (!(pcReason.EndsWith(".") || pcReason.EndsWith(". ")))
                        {
                            CSYS.Error(gx, "", "OMDotNetBridge.dll", 10000);
                        }
                        else
                        {
                            CSYS.Error(gx, "", "OMDotNetBridge.dll", 10002);
                        }
                        CSYS.ErrorTag(gx, "%1", pcWhat);
                        // Lowercases the reason's first character so it reads mid-sentence: "Could
                        // not load file." becomes "could not load file.".
                        string lowerReason = string.Concat(pcReason.Substring(0, 1).ToLower(), pcReason.Substring(1));
                        CSYS.ErrorTag(gx, "%2", lowerReason);
                        gx.Dispose();
                        showMessage = false;
                    }
                    catch (Exception)
                    {
                    }
                }
                // Still true when there is no context or any GX call threw, so the message box is
                // the fallback.
                if (showMessage)
                {
                    reason = string.Concat(pcReason.Substring(0, 1).ToLower(), pcReason.Substring(1));
                    MessageBox.Show(string.Concat(pcWhat, " failed because ", reason), "OMDotNetBridge.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Follows InnerException to the end: a TargetInvocationException wrapping an
        /// ArgumentException yields the ArgumentException's message.
        /// </summary>
        public string GetExceptionMessage(Exception e)
        {
            Exception inner;
            Exception innermost = e;
            for (inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                innermost = inner;
            }
            return innermost.Message;
        }

        /// <summary>
        /// Runs on g_hMessageThread and blocks there for the life of the loop.
        /// </summary>
        protected static void BeginMessageLoop()
        {
            Application.Run(new MessageContext());
        }
    }
}

/// <summary>
/// A context with no main form, so Application.Run keeps pumping until ExitThread is called on that
/// thread.
/// </summary>
internal class MessageContext : ApplicationContext
{
    public MessageContext()
    {
        bool completed = false;
        try
        {
            try
            {
                // Returns at once, so that Application.Run pumps the thread's messages until the
                // thread is aborted or exits its message loop.
                completed = true;
            }
            catch (ThreadAbortException)
            {
                // Ends the message loop on this thread; the runtime raises the abort again when
                // the catch block ends.
                Application.ExitThread();
                completed = true;
            }
        }
        finally
        {
            // The context is disposed only when neither the constructor's body nor the abort handler
            // completed.
            if (!completed)
            {
                base.Dispose(true);
            }
        }
    }
}
