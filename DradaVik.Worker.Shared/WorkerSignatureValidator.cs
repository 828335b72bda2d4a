using System.Reflection;

namespace DradaVik.Worker.Shared;

/// <summary>
/// Checks that the worker's companion assemblies are this build's own: each must lie in the given
/// folder and carry the same strong-name public key token as the worker (the entry assembly).
/// </summary>
public static class WorkerSignatureValidator
{
    /// <summary>
    /// Throws when the worker itself is not signed, or when a file is missing, is no assembly or is
    /// signed with another key.
    /// </summary>
    public static void EnsureTrustedValviRexFiles(string baseDirectory, params string[] fileNames)
    {
        Assembly worker = Assembly.GetEntryAssembly() ?? throw new InvalidOperationException("The worker assembly is unknown, so its companion files cannot be checked.");
        byte[] expectedToken = worker.GetName().GetPublicKeyToken() ?? [];
        if (expectedToken.Length == 0)
        {
            throw new InvalidOperationException($"The worker assembly '{worker.GetName().Name}' is not signed.");
        }

        foreach (string fileName in fileNames)
        {
            string path = Path.Combine(baseDirectory, fileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"The companion file '{fileName}' is missing beside the worker.", path);
            }

            byte[] token;
            try
            {
                token = AssemblyName.GetAssemblyName(path).GetPublicKeyToken() ?? [];
            }
            catch (Exception ex) when (ex is BadImageFormatException or FileLoadException)
            {
                throw new InvalidOperationException($"The companion file '{fileName}' is not a valid assembly.", ex);
            }

            if (!token.AsSpan().SequenceEqual(expectedToken))
            {
                throw new InvalidOperationException($"The companion file '{fileName}' is not signed with the worker's key.");
            }
        }
    }
}
