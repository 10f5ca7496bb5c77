using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Subassembly.Tests
{
	/// <summary>
	/// The static constructor runs once per process, so each run starts the stand-in host under
	/// mono in a fresh folder holding the host's output and the subassembly's DLL.
	/// </summary>
	public class SubassemblyTests : IDisposable
	{
		/// <summary>
		/// Name of the folder above the base directory; for example,
		/// .../bin/Debug/&lt;framework&gt;/ gives "Debug", so the host and subassemblies are taken
		/// from the same build configuration.
		/// </summary>
		private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
		/// <summary>
		/// Four levels up from tests/bin/&lt;configuration&gt;/&lt;framework&gt;/ is the folder
		/// holding stubs and the subassembly projects.
		/// </summary>
		private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly string _template;

		/// <summary>
		/// Each GUID is expected to name both the proxy DLL and the .xaml file reported in the
		/// output.
		/// </summary>
		public static TheoryData<string, string> Subassemblies = new TheoryData<string, string>
		{
			{ "Winkelmauer_Gehweg", "4d325a8055114ac3bce2bf764e2e1d6f" },
			{ "Mauer_LZ_190321", "3002bce4f6db421e9eae4fea77120a08" },
		};

		public SubassemblyTests()
		{
			Directory.CreateDirectory(_folder);
			// The template must be among these copied files, because the tests read, edit or
			// delete it through _template.
			foreach (string file in Directory.GetFiles(Path.Combine(Root, "stubs/Host/bin", Configuration, "net48")))
			{
				File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
			}
			_template = Path.Combine(_folder, "ProxyDllTemplate.tpl");
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private (int ExitCode, string Output) Run(string className)
		{
			string dll = Path.Combine(_folder, className + ".dll");
			// The DLL is copied only once per folder, so later runs keep the proxy built by
			// earlier ones.
			if (!File.Exists(dll))
			{
				File.Copy(Path.Combine(Root, className, "bin", Configuration, "net48", className + ".dll"), dll);
			}
			var start = new ProcessStartInfo("mono", $"Host.exe {className}.dll Subassembly.{className}")
			{
				WorkingDirectory = _folder,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			using Process host = Process.Start(start);
			// Reading stderr asynchronously while stdout is read to the end keeps a full pipe from
			// blocking the child process.
			var error = host.StandardError.ReadToEndAsync();
			string output = host.StandardOutput.ReadToEnd();
			host.WaitForExit();
			return (host.ExitCode, output + error.Result);
		}

		[Theory]
		[MemberData(nameof(Subassemblies))]
		public void FirstRunBuildsProxyAndForwardsTheFourCalls(string className, string guid)
		{
			var (exitCode, output) = Run(className);

			Assert.Equal(0, exitCode);
			Assert.True(File.Exists(Path.Combine(_folder, guid + "_Proxy.dll")));
			string tail = $" {className} {guid}.xaml 12.0.842.0";
			Assert.Equal(new[] { "GetLogicalNames" + tail, "GetInputParameters" + tail, "GetOutputParameters" + tail, "Draw" + tail },
				output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
		}

		[Theory]
		[MemberData(nameof(Subassemblies))]
		public void ProxyIsKeptUntilTheTemplateIsNewer(string className, string guid)
		{
			string proxyDll = Path.Combine(_folder, guid + "_Proxy.dll");
			Run(className);
			DateTime built = File.GetLastWriteTime(proxyDll);

			Assert.Equal(0, Run(className).ExitCode);
			// An unchanged write time shows the proxy was reused rather than rebuilt.
			Assert.Equal(built, File.GetLastWriteTime(proxyDll));

			File.WriteAllText(_template, File.ReadAllText(_template).Replace("%Version_Proxy%", "%Version_Proxy% edited"));
			// The template is dated one minute after the proxy so that it counts as newer.
			File.SetLastWriteTime(_template, built.AddMinutes(1));
			var (exitCode, output) = Run(className);

			Assert.Equal(0, exitCode);
			Assert.Contains($"Draw {className} {guid}.xaml 12.0.842.0 edited", output);
		}

		[Theory]
		[MemberData(nameof(Subassemblies))]
		public void ProxyWithoutTemplateLoadsNothingAndCallsFail(string className, string guid)
		{
			Run(className);
			// The proxy stays in place, but the run is expected to fail without the template.
			File.Delete(_template);

			var (exitCode, output) = Run(className);

			Assert.NotEqual(0, exitCode);
			Assert.Contains("NullReferenceException", output);
			Assert.True(File.Exists(Path.Combine(_folder, guid + "_Proxy.dll")));
		}

		[Theory]
		[MemberData(nameof(Subassemblies))]
		public void TemplateThatDoesNotCompileReportsTheCompilerErrors(string className, string guid)
		{
			File.WriteAllText(_template, "garbage {");

			var (exitCode, output) = Run(className);

			Assert.NotEqual(0, exitCode);
			Assert.Contains("TypeInitializationException", output);
			// The expected message is followed by at least one compiler error line.
			Assert.Matches(@"Failed to compile assembly from source!.* : error CS", output);
			Assert.False(File.Exists(Path.Combine(_folder, guid + "_Proxy.dll")));
		}
	}
}
