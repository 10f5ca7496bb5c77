// Stand-in for the corridor-modelling CAD host, which is not rebuilt here: it loads one
// subassembly DLL, creates its class and calls the four public methods, as the host does.
// Usage: mono Host.exe <subassembly.dll> <full class name>
namespace Subassembly
{
	internal static class Host
	{
		private static void Main(string[] args)
		{
			System.Type subassemblyType = System.Reflection.Assembly.LoadFrom(args[0]).GetType(args[1], true);
			object subassembly = System.Activator.CreateInstance(subassemblyType, true);
			foreach(string methodName in new string[4] {"GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw"})
			{
				subassemblyType.GetMethod(methodName).Invoke(subassembly, null);
			}
		}
	}
}
