using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Server;

namespace Endpoint.Tests
{
	/// <summary>
	/// The test module (Endpoint.TestModule.dll, test data beside this assembly) laid out in
	/// modules folders, and fresh ModuleManager instances for the tests that drive it in process.
	/// </summary>
	public static class TestModules
	{
		public const string ModuleId = "Endpoint.TestModule";

		public const string ModuleInfoId = "DraroTec.ManagementEndpoint.Module.ModuleInfo";

		private static readonly string ModuleFile = Path.Combine(AppContext.BaseDirectory, "Endpoint.TestModule.dll");

		/// <summary>
		/// A folder with the module DLL directly in it (the legacy loader's layout).
		/// </summary>
		public static string FlatFolder()
		{
			var folder = NewFolder();
			File.Copy(ModuleFile, Path.Combine(folder, "Endpoint.TestModule.dll"));
			return folder;
		}

		/// <summary>
		/// A folder with one subfolder per module (the ModuleScanner's layout); the subfolder also
		/// holds a copy of the endpoint's own library and a file that is no assembly.
		/// </summary>
		public static string SubfolderPerModule()
		{
			var folder = NewFolder();
			var moduleFolder = Directory.CreateDirectory(Path.Combine(folder, "TestModule")).FullName;
			File.Copy(ModuleFile, Path.Combine(moduleFolder, "Endpoint.TestModule.dll"));
			File.Copy(Path.Combine(AppContext.BaseDirectory, "CytaTro.dll"), Path.Combine(moduleFolder, "CytaTro.dll"));
			File.WriteAllText(Path.Combine(moduleFolder, "native.dll"), "not an assembly");
			return folder;
		}

		public static string NewFolder()
		{
			return Directory.CreateTempSubdirectory("endpoint-tests-").FullName;
		}

		/// <summary>
		/// ModuleManager keeps one instance per process; each in-process test takes a new one.
		/// </summary>
		public static ModuleManager NewManager()
		{
			return (ModuleManager)Activator.CreateInstance(typeof(ModuleManager), nonPublic: true);
		}
	}

	/// <summary>
	/// A module found by RegisterModule(Assembly) in this assembly.
	/// </summary>
	public class AssemblyModule : RalteBexModuleBase
	{
		public override string ModuleID => "Endpoint.Tests.AssemblyModule";
	}

	/// <summary>
	/// A module registered by instance; internal, so RegisterModule(Assembly) does not find it.
	/// </summary>
	internal class HeldModule : RalteBexModuleBase
	{
		private readonly string _moduleId;

		public HeldModule(string moduleId)
		{
			_moduleId = moduleId;
		}

		public override string ModuleID => _moduleId;
	}
}
