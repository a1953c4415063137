using Geosoft.Desktop.GXNetX;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using GeoEngine.Core.GXNetX.Windows;

namespace Geosoft.Bridging
{
    /// <summary>
    /// The bridge's native record for a tool that a module opened: it holds the tool's window and
    /// is freed by DeleteBridge when the tool is destroyed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _GXNetToolBridge
    {
        public IntPtr m_hWnd;
    }

    public partial class GXNetBridge
    {
        public void LoadAssembly(string pcAssembly)
        {
            this.m_hAssembly = Assembly.LoadFrom(pcAssembly);
        }

        public unsafe void StringToUTF8(string pcString, sbyte* szBuffer, int iBufferSize)
        {
            // The string is cut to leave room for the terminating NUL.
            if (iBufferSize < 1)
            {
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(pcString);
            int length = Math.Min(bytes.Length, iBufferSize - 1);
            Marshal.Copy(bytes, 0, new IntPtr(szBuffer), length);
            szBuffer[length] = 0;
        }

        public unsafe void DeleteBridge(_GXNetToolBridge* pBridge)
        {
            Marshal.FreeHGlobal(new IntPtr(pBridge));
        }

        public unsafe object Run(string pcClass, string pcMethod, bool bGeoGxNet, bool* bError, object[] @params, string pcTarget, string pcOption)
        {
            object result = null;
            try
            {
                Type type = this.m_hAssembly.GetType(pcClass);
                if (type == null || !type.IsPublic)
                {
                    throw new ApplicationException(string.Concat("Unable to find public class ", pcClass));
                }
                MethodInfo methodInfo = type.GetMethod(pcMethod);
                if (methodInfo == null)
                {
                    throw new ApplicationException(string.Concat("Unable to find public method ", pcMethod, " in class ", pcClass));
                }
                // The host library takes the GX handle itself; other libraries and scripts take it
                // wrapped. The option, when the command has one, comes next, then the parameters.
                List<object> arguments = new List<object>();
                IntPtr gxxHandle = new IntPtr(this.m_pGXX);
                if (bGeoGxNet)
                {
                    arguments.Add(gxxHandle);
                }
                else
                {
                    arguments.Add(new CGX_NET(gxxHandle));
                }
                if (pcOption != null)
                {
                    arguments.Add(pcOption);
                }
                if (@params != null)
                {
                    arguments.AddRange(@params);
                }
                object instance = null;
                if (!methodInfo.IsStatic)
                {
                    instance = Activator.CreateInstance(type);
                }
                result = methodInfo.Invoke(instance, arguments.ToArray());
                // A method that returns a tool control opens a tool, which DestroyTool tears down.
                ToolControl control = result as ToolControl;
                if (control != null)
                {
                    this.m_pCtl = control;
                    this.m_szToolName = pcClass;
                    this.m_pBridge = (_GXNetToolBridge*)Marshal.AllocHGlobal(sizeof(_GXNetToolBridge));
                    this.m_pBridge->m_hWnd = control.Handle;
                }
            }
            catch (Exception exception)
            {
                this.RegisterError(string.Concat(pcClass, ".", pcMethod), this.GetExceptionMessage(exception));
                *bError = true;
            }
            return result;
        }
    }
}
