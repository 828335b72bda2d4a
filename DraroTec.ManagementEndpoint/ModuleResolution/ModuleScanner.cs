using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using DraroTec.ManagementEndpoint.Module;

namespace DraroTec.ManagementEndpoint.ModuleResolution
{
    /// <summary>
    /// Finds the module classes in a modules folder that holds one subfolder per module.
    /// </summary>
    public class ModuleScanner
    {
        private readonly ILogger _logger;

        public ModuleScanner(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Loads the assemblies of each subfolder and returns the public classes that implement
        /// IRoyalManagementEndpointModule. An assembly the endpoint itself has under the same name
        /// (such as a copy of its own libraries beside a module) is taken from the endpoint; a file
        /// that is no .NET assembly or fails to load is logged and skipped.
        /// </summary>
        public IEnumerable<Type> ScanForModules(DirectoryInfo directory)
        {
            var types = new List<Type>();
            foreach (var moduleDirectory in directory.GetDirectories())
            {
                foreach (var file in moduleDirectory.GetFiles("*.dll", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var name = AssemblyName.GetAssemblyName(file.FullName).Name;
                        Assembly assembly;
                        try
                        {
                            // The endpoint's own copy wins, so modules share its types.
                            assembly = Assembly.Load(new AssemblyName(name));
                        }
                        catch (FileNotFoundException)
                        {
                            // LoadFrom resolves a module's own dependencies from its folder.
                            assembly = Assembly.LoadFrom(file.FullName);
                        }

                        var moduleTypes = ReflectionHelper.GetTypesThatImplement<IRoyalManagementEndpointModule>(assembly);
                        _logger.LogDebug("{File} holds {Count} modules", file.FullName, moduleTypes.Count);
                        types.AddRange(moduleTypes);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Skipped {File} while scanning for modules", file.FullName);
                    }
                }
            }

            return types;
        }
    }
}
