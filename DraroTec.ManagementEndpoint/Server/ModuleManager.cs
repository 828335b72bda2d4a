using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using NullLogger = Microsoft.Extensions.Logging.Abstractions.NullLogger;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.ModuleInfo;
using DraroTec.ManagementEndpoint.ModuleResolution;

namespace DraroTec.ManagementEndpoint.Server
{
    /// <summary>
    /// Manage management endpoint modules
    /// </summary>
    public class ModuleManager
    {
        #region Init

        /// <summary>
        /// Replaced as a whole array under ObjectLock and read without locking in Resolve; an array
        /// is never modified after it is published.
        /// </summary>
        private IRoyalManagementEndpointModule[] _registeredModules =
            Array.Empty<IRoyalManagementEndpointModule>();

        /// <summary>
        /// Modules added by AddModule; kept so that a later initialisation can include them.
        /// </summary>
        private readonly List<IRoyalManagementEndpointModule> _additionalModules = new();

        private bool _isInitialized = false;
        /// <summary>
        /// Lazy gives one thread-safe instance; the private constructor forces use of Instance.
        /// </summary>
        private static readonly Lazy<ModuleManager> _instance =
            new Lazy<ModuleManager>(() => { return new ModuleManager(); });

        private static readonly object ObjectLock = new object();

        public static ModuleManager Instance => _instance.Value;

        private ModuleManager()
        {

        }

        public string ModulePath { get; set; }

        /// <summary>
        /// NullLogger until Create sets the given one, so the register calls can log before
        /// initialisation.
        /// </summary>
        public ILogger Logger { get; set; } = NullLogger.Instance;

        /// <summary>
        /// Create and configure custom module manager
        /// </summary>
        /// <param name="path"></param>
        /// <param name="logger"></param>
        public void Create(string path, ILogger logger)
        {
            // A null logger becomes NullLogger so that later Logger calls do not need null checks.
            InitModules(path, logger ?? NullLogger.Instance);
        }

        /// <summary>
        /// Adds the module.
        /// </summary>
        /// <param name="module">The module.</param>
        public void AddModule(IRoyalManagementEndpointModule module)
        {
            lock (ObjectLock)
            {
                _additionalModules.Add(module);
                // Before initialisation, modules wait in _additionalModules; afterwards they go
                // straight into the published set.
                if (_isInitialized)
                {
                    AddRegisteredModule(module);
                }
            }
        }

        /// <summary>
        /// Create and configure module manager without requiring the module path to be set
        /// </summary>
        public void CreateWithoutRequiringModulePath()
        {
            InitModulesWithoutRequiringModulePath();
        }

        private void InitModules(string path, ILogger logger)
        {
            lock (ObjectLock)
            {
                // Only the first successful call takes effect; later path and logger arguments are
                // ignored.
                if (_isInitialized)
                {
                    return;
                }

                Logger = logger;
                ModulePath = path;
                if (string.IsNullOrWhiteSpace(ModulePath))
                {
                    try
                    {
                        // With no path given, falls back to a "Modules" folder next to this
                        // assembly; any failure leaves ModulePath blank and the existence check
                        // below throws.
                        ModulePath = Path.Combine(Path.GetDirectoryName(typeof(ModuleManager).Assembly.Location) ??
                                                  string.Empty, "Modules");
                    }
                    catch
                    {
                        // ignored
                    }
                }

                if (!Directory.Exists(ModulePath))
                {
                    throw new Exception($"Module path not found");
                }

                var directoryInfo = new DirectoryInfo(ModulePath);
                // Any subfolder switches to scanner-based loading; only flat DLLs in the folder
                // use the legacy loader.
                if (directoryInfo.GetDirectories().Length > 0)
                {
                    // New path-based module loading 
                    InitModulesNew();
                }
                else
                {
                    // old module loading
                    InitModulesLegacy();
                }

                // Set only after loading succeeds, so an exception above lets a later call try
                // again.
                _isInitialized = true;
            }
        }

        private void InitModulesNew()
        {
            var finalModules = new List<IRoyalManagementEndpointModule>();

            var scanner = new ModuleScanner(Logger);

            var modules = scanner.ScanForModules(new DirectoryInfo(ModulePath));

            foreach (var type in modules)
            {
                var instance = ReflectionHelper.InstantiateType<IRoyalManagementEndpointModule>(type);
                // InstantiateType returns null for a module that cannot be created; it is left
                // out, as InstantiateAllClassesThatImplement leaves it out for the legacy loader.
                if (instance == null)
                {
                    Logger.LogWarning("Module {Type} could not be created", type.FullName);
                    continue;
                }

                instance.Logger = Logger;
                finalModules.Add(instance);
            }

            // Modules registered or added before initialisation are appended after the scanned
            // ones, which Resolve prefers on duplicate IDs.
            finalModules.AddRange(_registeredModules);
            foreach (var module in _additionalModules)
            {
                finalModules.Add(module);
            }

            PublishRegisteredModules(finalModules);
        }

        private void InitModulesLegacy()
        {
            var modules = new List<IRoyalManagementEndpointModule>();
            // One bad DLL is logged and skipped rather than aborting the whole load.
            foreach (var assemblyPath in Directory.GetFiles(ModulePath, "*.dll", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    modules.AddRange(LoadModulesFromAssembly(assemblyPath, Logger));
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "An exception happened while loading module {AssemblyPath} from path",
                        assemblyPath);
                }
            }

            // Modules registered or added before initialisation join the loaded ones, as in
            // InitModulesNew.
            modules.AddRange(_registeredModules);
            modules.AddRange(_additionalModules);

            // ModuleInfo receives the loaded list before it is added itself, so it is not in its
            // own list.
            modules.Add(new ModuleInfo(modules));

            //adds the endpoint modules.
            PublishRegisteredModules(modules);
        }

        private void InitModulesWithoutRequiringModulePath()
        {
            lock (ObjectLock)
            {
                // ModulePath is cleared even when already initialised.
                this.ModulePath = string.Empty;
                if (_isInitialized)
                {
                    return;
                }

                // Replaces the published set: ModuleInfo holds the modules registered before this
                // call, and they and the modules added by AddModule are published beside it.
                var modules = new List<IRoyalManagementEndpointModule>
                {
                    new ModuleInfo(_registeredModules)
                };
                modules.AddRange(_registeredModules);
                modules.AddRange(_additionalModules);

                //adds the endpoint modules.
                PublishRegisteredModules(modules);

                _isInitialized = true;
            }
        }

        #endregion

        #region Functions

        #region Register

        /// <summary>
        /// Registers the module.
        /// </summary>
        /// <param name="module">The module.</param>
        public void RegisterModule(IRoyalManagementEndpointModule module)
        {
            try
            {
                Logger.LogDebug("Trying to register module {ModuleID}", module.ModuleID);
                lock (ObjectLock)
                {
                    AddRegisteredModule(module);
                }

                Logger.LogDebug("Successfully registered module {ModuleID}", module.ModuleID);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "An exception happened while registering module {ModuleID}", module.ModuleID);
            }
        }

        /// <summary>
        /// Registers a new module
        /// </summary>
        /// <param name="assemblyPath">Path to assembly</param>
        /// <param name="logger">Logger to use</param>
        public void RegisterModule(string assemblyPath, ILogger logger)
        {
            try
            {
                Logger.LogDebug("Trying to register module {AssemblyPath}", assemblyPath);
                // Assembly loading happens outside the lock so a slow load does not block lookups
                // or other registrations.
                var modules = LoadModulesFromAssembly(assemblyPath, logger);
                lock (ObjectLock)
                {
                    AddRegisteredModules(modules);
                }

                // Modules from this assembly get the passed logger, while this message uses the
                // manager's own.
                Logger.LogDebug("Module {AssemblyPath} contains {Module.Count} classes that implement IRoyalManagementEndpointModule", assemblyPath, modules.Count);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "An exception happened while loading module {AssemblyPath} from path",
                    assemblyPath);
            }
        }

        public void RegisterModule(Assembly ass)
        {
            try
            {
                if (ass != null)
                {
                    lock (ObjectLock)
                    {
                        // These modules get the manager's logger, as the path overload's get the
                        // one passed.
                        var modules = ReflectionHelper
                            .InstantiateAllClassesThatImplement<IRoyalManagementEndpointModule>(ass);
                        foreach (var module in modules)
                        {
                            module.Logger = Logger;
                        }

                        AddRegisteredModules(modules);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "An exception happened while loading module {Module} from assembly",
                    ass?.FullName ?? "n/a");
            }
        }

        #endregion

        /// <summary>
        /// Resolves the specified moduleID into the actual module.
        /// </summary>
        /// <param name="moduleId">The moduleID.</param>
        /// <returns></returns>
        public IRoyalManagementEndpointModule Resolve(string moduleId)
        {
            // Reads one snapshot so the loop is unaffected by concurrent publishes without taking
            // the lock.
            var snapshot = Volatile.Read(in _registeredModules);
            foreach (var m in snapshot)
            {
                // Comparison is ordinal and case-sensitive; with duplicate IDs the earliest
                // registered module wins.
                if (m.ModuleID == moduleId)
                {
                    return m;
                }
            }

            return null;
        }

        private static List<IRoyalManagementEndpointModule> LoadModulesFromAssembly(string assemblyPath,
            ILogger logger)
        {
            // LoadFrom keeps the assembly loaded for the process lifetime; registering the same
            // path twice adds the modules again.
            var ass = Assembly.LoadFrom(assemblyPath);
            var moduleList =
                ReflectionHelper.InstantiateAllClassesThatImplement<IRoyalManagementEndpointModule>(ass);
            foreach (var module in moduleList)
            {
                module.Logger = logger;
            }

            return moduleList;
        }

        private void AddRegisteredModule(IRoyalManagementEndpointModule module)
        {
            // Copying into a new array keeps readers holding the old snapshot unaffected; callers
            // must hold ObjectLock so concurrent adds are not lost.
            var updated = new List<IRoyalManagementEndpointModule>(_registeredModules) { module };
            PublishRegisteredModules(updated);
        }

        private void AddRegisteredModules(IEnumerable<IRoyalManagementEndpointModule> modules)
        {
            var updated = new List<IRoyalManagementEndpointModule>(_registeredModules);
            updated.AddRange(modules);
            PublishRegisteredModules(updated);
        }

        private void PublishRegisteredModules(List<IRoyalManagementEndpointModule> modules)
        {
            Volatile.Write(ref _registeredModules, modules.ToArray());
        }

        /// <summary>
        /// Determines whether the specified moduleID is registered.
        /// </summary>
        /// <param name="moduleId">The moduleID.</param>
        /// <returns>Whether the specified module exists or not</returns>
        public bool IsModuleRegistered(string moduleId)
        {
            return Resolve(moduleId) != null;
        }

        /// <summary>
        /// Return all modules that require a user to log in before being used.
        /// </summary>
        /// <returns>A list of module IDs.</returns>
        public static List<string> GetModulesThatRequireLoadedUserProfile()
        {
            var ids = new List<string>();

            // The list holds just one empty ID, which matches only a module whose ModuleID is
            // empty.
            ids.Add(string.Empty);

            return ids;
        }

        #endregion
    }
}
