using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace DradaVik.FreeRDP.Worker;

/// <summary>
/// Program.Main checks the companion files with WorkerSignatureValidator, but the runtime loads
/// both companion assemblies to compile Main, before that check can run. When one of them is
/// missing, this ends the start the way a refused file does: the message on stderr, exit code 3.
/// </summary>
internal static class CompanionFileGuard
{
    private static readonly string[] CompanionAssemblyNames = ["DradaVik.FreeRDP.Shared", "DradaVik.Worker.Shared"];

    [ModuleInitializer]
    internal static void Install()
    {
        AssemblyLoadContext.Default.Resolving += (_, assemblyName) =>
        {
            if (CompanionAssemblyNames.Contains(assemblyName.Name))
            {
                Console.Error.WriteLine($"The companion file '{assemblyName.Name}.dll' is missing beside the worker.");
                Environment.Exit(3);
            }

            return null;
        };
    }
}
