/*
 * Builds a proxy assembly at run time and forwards four calls to it through reflection. The static
 * constructor decides whether the proxy DLL next to this assembly must be rebuilt from a template
 * in the host executable's folder. If so, it compiles the template with CodeDom. It then loads the
 * proxy, caches its four methods and creates one shared instance. All wrapper instances share this
 * static state, so the public methods rely on the constructor having loaded the proxy.
 */
namespace Subassembly
{
	internal class Winkelmauer_Gehweg
	{
		/// <summary>
		/// The one proxy object that every cached method is invoked on; it is set only by
		/// InitializeMethods.
		/// </summary>
		private static object _subassemblyProxy;
		private static System.Reflection.MethodInfo _DrawMethod;
		private static System.Reflection.MethodInfo _GetLogicalNamesMethod;
		private static System.Reflection.MethodInfo _GetInputParametersMethod;
		private static System.Reflection.MethodInfo _GetOutputParametersMethod;
		
		static Winkelmauer_Gehweg()
		{
			_subassemblyProxy = null;
			_DrawMethod = null;
			_GetLogicalNamesMethod = null;
			_GetInputParametersMethod = null;
			_GetOutputParametersMethod = null;
			
			string assemblyDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			// The proxy DLL is looked up beside this assembly, while the template comes from the
			// host application's folder.
			string dllFile = System.IO.Path.Combine(assemblyDir, "4d325a8055114ac3bce2bf764e2e1d6f_Proxy.dll");
			
			string implDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
			string dllTemplateFileName = System.IO.Path.Combine(implDir, "ProxyDllTemplate.tpl");
			bool isProxyOutOfDate = false;
			
			// A missing proxy forces a build, and an existing one is rebuilt only when the
			// template was written after it.
			if(!System.IO.File.Exists(dllFile))
				isProxyOutOfDate = true;
			else if(System.IO.File.Exists(dllTemplateFileName))
			{
				// Compares the last write time of the template file and the Proxy dll.
				// If the template file was updated after the proxy dll, we need to 
				// re-generate the dll with the latest template. 
				System.DateTime dllLastWriteTime = System.IO.File.GetLastWriteTime(dllFile);
				System.DateTime templateLastWriteTime = System.IO.File.GetLastWriteTime(dllTemplateFileName);
				if(dllLastWriteTime < templateLastWriteTime)
				isProxyOutOfDate = true;
			}
			else
			{
				return;
			}
			
			if(isProxyOutOfDate)
			{
				//generate the proxy dll 
				string codeSource = System.IO.File.ReadAllText(dllTemplateFileName);
				// These placeholder substitutions must match the class name that InitializeMethods
				// later asks the loaded assembly for.
				codeSource = codeSource.Replace("%SubassemblyClassName_Proxy%", "Winkelmauer_Gehweg");
				codeSource = codeSource.Replace("%XamlFileName_Proxy%", "4d325a8055114ac3bce2bf764e2e1d6f");
				codeSource = codeSource.Replace("%Version_Proxy%", "12.0.842.0");
				string winformDLLReference =  "System.Windows.Forms.dll";
				string microsoftCSharpDLL =  "Microsoft.CSharp.dll";
				string systemDLL =  "System.dll";
				string[] assemblyReferences = new string[3] {winformDLLReference, microsoftCSharpDLL, systemDLL};
				// The old proxy is removed so the compiler writes a fresh file to the same path.
				if(System.IO.File.Exists(dllFile))
					System.IO.File.Delete(dllFile);
				CompileCodes(codeSource, assemblyReferences, dllFile);
			}
			
			InitializeMethods(dllFile);
		}

		/// <summary>
		/// A load or lookup failure is thrown on with its cause, out of the static constructor.
		/// </summary>
		private static void InitializeMethods(string dllFile)
		{
			try
			{
				System.Reflection.Assembly impAssembly = System.Reflection.Assembly.LoadFrom(dllFile);
				// Passing true makes GetType throw when the type is absent instead of returning
				// null, so the catch below wraps that failure too.
				System.Type subassemblyType = impAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Winkelmauer_Gehweg",true);
				_DrawMethod = subassemblyType.GetMethod("Draw");
				_GetLogicalNamesMethod = subassemblyType.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = subassemblyType.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = subassemblyType.GetMethod("GetOutputParameters");
				_subassemblyProxy = System.Activator.CreateInstance(subassemblyType);
			}
			catch(System.Exception ex)
			{
				throw new System.ApplicationException("Failed to load the proxy " + dllFile + "!", ex);
			}
		}

		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced,  string outputDLLPath)
		{
			// The true argument requests debug information, and GenerateExecutable false makes the
			// output a library.
			System.CodeDom.Compiler.CompilerParameters compilerParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced,outputDLLPath,true);
			compilerParams.GenerateExecutable=false;
			using(Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
			{
				System.CodeDom.Compiler.CompilerResults cr = provider.CompileAssemblyFromSource(compilerParams, new string[1]{sourceCodes});
				if(cr.Errors.HasErrors)
				{
					// All compiler errors are joined, one per line, after the fixed message so the
					// cause is visible to the caller.
					throw new System.ApplicationException("Failed to compile assembly from source!" + string.Join(System.Environment.NewLine, new System.Collections.ArrayList(cr.Errors).ToArray()));
				}
			}
		}

		/// <summary>
		/// Calls the proxy's parameterless method on the shared instance and discards any return
		/// value; the other three wrappers work the same way.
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
