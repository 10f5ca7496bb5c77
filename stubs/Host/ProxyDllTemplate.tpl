// Stand-in for the CAD host's proxy template: each call prints what the subassembly put in.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
	public class %SubassemblyClassName_Proxy%
	{
		public void GetLogicalNames()
		{
			Report("GetLogicalNames");
		}

		public void GetInputParameters()
		{
			Report("GetInputParameters");
		}

		public void GetOutputParameters()
		{
			Report("GetOutputParameters");
		}

		public void Draw()
		{
			Report("Draw");
		}

		private static void Report(string methodName)
		{
			System.Console.WriteLine(methodName + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy%.xaml %Version_Proxy%");
		}
	}
}
