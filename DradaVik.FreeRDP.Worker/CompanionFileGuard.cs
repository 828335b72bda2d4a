using System.Runtime.CompilerServices;
using System.Runtime.Loader;

/// <summary>
/// Program.Main checks the companion files with WorkerSignatureValidator, but the runtime loads
/// the companion assemblies to compile Main, before that check can run. When one of them
/// (DradaVik.Worker.Shared, or the protocol's DradaVik.*.Shared) is missing, this ends the start
/// the way a refused file does: the message on stderr, exit code 3. Both workers compile this file.
/// </summary>
internal static class CompanionFileGuard
{
    [ModuleInitializer]
    internal static void Install()
    {
        AssemblyLoadContext.Default.Resolving += (_, assemblyName) =>
        {
            if (assemblyName.Name is { } name && name.StartsWith("DradaVik.", StringComparison.Ordinal) && name.EndsWith(".Shared", StringComparison.Ordinal))
            {
                Console.Error.WriteLine($"The companion file '{name}.dll' is missing beside the worker.");
                Environment.Exit(3);
            }

            return null;
        };
    }
}
