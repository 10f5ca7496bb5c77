using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

namespace Subassembly
{
    class Mauer_LZ_190321
    {
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;
        /// <summary>
        /// Runs once per process, so a rebuild or load failure here holds until restart.
        /// </summary>
        static Mauer_LZ_190321()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The compiled dll sits beside this assembly, while the template is looked up beside
            // the host executable; the two folders can differ.
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDll = Path.Combine(currentPath, "3002bce4f6db421e9eae4fea77120a08_Proxy.dll");

            // Only need to recompile the proxy dll file if it doesn't exist or it's older than the proxy dll template.
            string executableDir = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(executableDir, "ProxyDllTemplate.tpl");


            bool needRecompile = false;
            if (!File.Exists(proxyDll))
                needRecompile = true; // proxy dll doesn't exist
            else if (File.Exists(templateFile))
            {
                // A template edited after the last build triggers a rebuild; an equal timestamp
                // keeps the existing dll.
                if (File.GetLastWriteTime(proxyDll) < File.GetLastWriteTime(templateFile))
                {
                    needRecompile = true;
                }
                
            }
            else
                return;       // Can't find resources, no apprporiate place to put the debug line, so just silently ignore.

            if (needRecompile)
            {
                // Template is newer than proxy dll, need to recompile proxy dll.
                string proxyCode = File.ReadAllText(templateFile);

                //_subassemblyClassName
                proxyCode = proxyCode.Replace("%SubassemblyClassName_Proxy%", "Mauer_LZ_190321");
                //_xamlFileName
                proxyCode = proxyCode.Replace("%XamlFileName_Proxy%", "3002bce4f6db421e9eae4fea77120a08");
                //version of the subassembly
                proxyCode = proxyCode.Replace("%Version_Proxy%", "12.0.842.0");

                string dllWindowsForms = "System.Windows.Forms.dll";
                string dllCSharp = "Microsoft.CSharp.dll";
                string dllBase = "System.dll";
                string[] assembliesReferenced = { dllWindowsForms, dllCSharp, dllBase };
                // Now we must compile the C# source code to create a dll.
                if (File.Exists(proxyDll))
                    File.Delete(proxyDll);
                CompileCodes(proxyCode, assembliesReferenced, proxyDll);
            }

            // load debug proxy dll that's in the same folder as Subassembly_Proxy.dll.
            // assuming that toolspace and corridor(subassembly source code) are in the same folder
            InitializeMethods(proxyDll);
        }

        static private void InitializeMethods(string dllFile)
        {
            try
            {
                // this next step by-passes creating an AppDomain and marshalling objects across domain boundaries. 
                Assembly dll = Assembly.LoadFrom(dllFile);
                // The type lookup throws when the class is missing; the catch below throws that and
                // any load failure on with its cause.
                Type targetType = dll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Mauer_LZ_190321", true);
                _DrawMethod = targetType.GetMethod("Draw");
                _GetLogicalNamesMethod = targetType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = targetType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = targetType.GetMethod("GetOutputParameters");

                // Create an instance of the reference type.
                _subassemblyProxy = Activator.CreateInstance(targetType);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to load the proxy " + dllFile + "!", ex);
            }
        }

        static private void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information; outputDLLPath is where the dll is saved.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false; // will be a dll file
            using (Microsoft.CSharp.CSharpCodeProvider cProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                CompilerResults result = cProvider.CompileAssemblyFromSource(parameters, sourceCodes);
                if (result.Errors.HasErrors)
                {
                    // A compile error propagates out of the static constructor, so every later use
                    // of this class fails with a type initialization exception.
                    throw new ApplicationException("Failed to compile assembly from source!" + string.Join(Environment.NewLine, new System.Collections.ArrayList(result.Errors).ToArray()));
                }
            }
        }
		/// <summary>
		/// Each call forwards to the loaded instance; if no proxy was loaded, the cached method
		/// is null and the call throws.
		/// </summary>
		public void Draw()
        {
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
		public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }
		public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }
		public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
