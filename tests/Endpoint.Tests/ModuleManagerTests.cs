/*
 * Drives a module manager in process, through TestModules.NewManager, rather than over HTTP. The
 * first test follows a fixed order: modules registered or added before Create must survive the
 * load. Registering by DLL path, by assembly and by instance must work afterwards, and it checks
 * that AddModule registers at once after the load. A second manager repeats the early
 * registrations without a module path, and the last test checks that the legacy loader's
 * ModuleInfo lists the same instance the manager resolves.
 */
using DraroTec.ManagementEndpoint.Module.ModuleInfo;
using Microsoft.Extensions.Logging.Abstractions;

namespace Endpoint.Tests
{
	public class ModuleManagerTests
	{
		[Fact]
		public void E3_RegisterModulesAtRunTime_ByInstancePathAssemblyAndAddModule()
		{
			var folder = TestModules.FlatFolder();
			var manager = TestModules.NewManager();

			// Before Create: registering must not fail on the logger, and added modules wait for
			// the load (here the legacy loader, an empty folder).
			manager.RegisterModule(new HeldModule("Held.BeforeInit"));
			Assert.True(manager.IsModuleRegistered("Held.BeforeInit"));
			manager.AddModule(new HeldModule("Added.BeforeInit"));
			var emptyFolder = TestModules.NewFolder();
			manager.Create(emptyFolder, null);
			Assert.True(manager.IsModuleRegistered("Added.BeforeInit"));
			Assert.True(manager.IsModuleRegistered("Held.BeforeInit"));

			var logger = NullLogger.Instance;
			manager.RegisterModule(Path.Combine(folder, "Endpoint.TestModule.dll"), logger);
			// The logger passed with the DLL path is the one the resolved module holds.
			Assert.Same(logger, manager.Resolve(TestModules.ModuleId).Logger);

			manager.RegisterModule(typeof(AssemblyModule).Assembly);
			// Registering by assembly finds AssemblyModule in this test assembly and still gives
			// it a logger.
			Assert.NotNull(manager.Resolve("Endpoint.Tests.AssemblyModule").Logger);

			manager.AddModule(new HeldModule("Added.AfterInit"));
			Assert.True(manager.IsModuleRegistered("Added.AfterInit"));

			Directory.Delete(folder, true);
			Directory.Delete(emptyFolder, true);

			// Without a module path the modules given before stay resolvable beside ModuleInfo.
			var pathless = TestModules.NewManager();
			pathless.RegisterModule(new HeldModule("Held.BeforeInit"));
			pathless.AddModule(new HeldModule("Added.BeforeInit"));
			pathless.CreateWithoutRequiringModulePath();
			Assert.True(pathless.IsModuleRegistered("Held.BeforeInit"));
			Assert.True(pathless.IsModuleRegistered("Added.BeforeInit"));
			// ModuleInfo is expected to list only the module given to RegisterModule; the added
			// one stays resolvable but is not in that list.
			Assert.Equal("Held.BeforeInit", Assert.Single(Assert.IsType<ModuleInfo>(pathless.Resolve(TestModules.ModuleInfoId)).Modules).ModuleID);
		}

		[Fact]
		public void E4_LegacyLoaderAddsModuleInfo_HoldingTheLoadedModules()
		{
			var manager = TestModules.NewManager();
			var folder = TestModules.FlatFolder();
			manager.Create(folder, null);

			var info = Assert.IsType<ModuleInfo>(manager.Resolve(TestModules.ModuleInfoId));
			var module = Assert.Single(info.Modules);
			Assert.Equal(TestModules.ModuleId, module.ModuleID);
			// ModuleInfo holds the same instance the manager resolves, not a copy.
			Assert.Same(module, manager.Resolve(TestModules.ModuleId));
			Directory.Delete(folder, true);
		}
	}
}
