/*
 * Picks one library by the first command-line word, parses the remaining arguments into name/value
 * options, and runs that library's jobs. Each ILibraryJobs class reads its options with built-in
 * defaults and reports each result through Print, which catches errors so one failing job does not
 * stop the rest. CytaTroJobs runs the update check only when a manifest is given, and uses WaitFor
 * to turn that check's events into a single answer.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using CytaTro.Server.DraroTec;
using CytaTro.Server.DraroTec.Helper;
using CytaTro.Server.DraroTec.Helpers;
using CytaTro.UpdateHandling;
using CytaTro.Utils;
using CytaTro.Utils.TextHighlighting;
using ValviRex.FreeRDPKit;
using static Libraries.Program;

namespace Libraries;

/// <summary>
/// Usage: Libraries cytatro|utils|freerdpkit [--option value ...]: the word's library runs its public jobs
/// once on the options, printing what comes back or the library's error. The words are the
/// ObjectTypeName fields of the ILibraryJobs classes, found through TypeExtensions.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Dictionary<string, string> options = [];
        // Arguments after the first word are read as name/value pairs. For example, "cytatro
        // --host a --user" gives only host=a, because the trailing "--user" has no value. A
        // repeated name keeps its last value.
        for (int index = 1; index + 1 < args.Length; index += 2)
        {
            // TrimStart removes every leading dash, so "--host", "-host" and "host" all set the
            // same key.
            options[args[index].TrimStart('-')] = args[index + 1];
        }

        List<Type> libraries = typeof(Program).Assembly.GetTypesThatImplement<ILibraryJobs>();
        // With no arguments, FirstOrDefault gives null, no type matches, and the usage line is
        // printed.
        Type? library = libraries.FirstOrDefault(type => type.RoyalObjectTypeName() == args.FirstOrDefault());
        if (library == null)
        {
            Console.Error.WriteLine($"Usage: Libraries {string.Join("|", libraries.Select(type => type.RoyalObjectTypeName()))} [options]");
            return 2;
        }

        // Returns 0 even when jobs fail, because Print reports those errors instead of throwing.
        // Errors thrown in Run outside Print still leave Main as exceptions.
        library.InstantiateType<ILibraryJobs>().Run(options);
        return 0;
    }

    /// <summary>Prints one job's result, or the library's error.</summary>
    public static void Print(string job, Func<object?> run)
    {
        try
        {
            // run() is called inside the try, so errors from the library call and from building
            // the interpolated result are both reported as that job's error.
            Console.WriteLine($"{job}: {run()}");
        }
        catch (Exception exception)
        {
            Console.WriteLine($"{job}: error: {exception.Message}");
        }
    }

    /// <summary>Subscribes to a library's events, starts its job and waits for the first answer.</summary>
    public static T? WaitFor<T>(Action<Action<T?>> subscribe, Action start)
    {
        TaskCompletionSource<T?> answer = new();
        // TrySetResult keeps only the first answer, so later events are ignored. Subscribing
        // before start() also catches an answer raised while start() is still running.
        subscribe(value => answer.TrySetResult(value));
        start();
        // After 30 seconds without an answer this returns default, which for a reference type is
        // the same null as an explicit "no answer".
        return answer.Task.Wait(TimeSpan.FromSeconds(30)) ? answer.Task.Result : default;
    }

    /// <summary>
    /// Cells are joined with " | " and rows with "; ". A table with no rows gives an empty string.
    /// </summary>
    public static string Rows(System.Data.DataTable table) => string.Join("; ", table.Rows.Cast<System.Data.DataRow>().Select(row => string.Join(" | ", row.ItemArray)));
}

public interface ILibraryJobs
{
    void Run(Dictionary<string, string> options);
}

/// <summary>
/// Options: --host NAME, --user NAME, --password TEXT, --secret KEY=VALUE (a sensitive argument),
/// --file NAME (a DocStore document), --date DATE-TIME, --interval DMTF-INTERVAL, --hosts NAME,NAME,
/// --software NAME (secure-gateway client), --manifest URL and --current VERSION (the update check).
/// </summary>
public sealed class CytaTroJobs : ILibraryJobs
{
    public static readonly string ObjectTypeName = "cytatro";
    public void Run(Dictionary<string, string> options)
    {
        string host = options.GetValueOrDefault("host", "server.example.test");
        string user = options.GetValueOrDefault("user", "admin");
        // Splits at the first '=' only, so "A=B=C" gives key A and value "B=C". With no '=' the
        // value falls back to an empty string.
        string[] secret = options.GetValueOrDefault("secret", "ApiToken=token-secret").Split('=', 2);
        DraroTecRequest request = new() { DestinationHostnames = host, DestinationUsername = user, DestinationPassword = options.GetValueOrDefault("password", "password"), RequestCommand = "example" };
        request.AddSensitiveRequestArgument(secret[0], secret.ElementAtOrDefault(1) ?? string.Empty);
        string requestXml = request.ToXml();
        Console.WriteLine(requestXml);
        // The request goes through XML and back, so the printed fields show what deserialization
        // restores, including the sensitive argument.
        DraroTecRequest readBack = DraroTecRequest.FromXml(requestXml);
        Print("request read back", () => $"{readBack.DestinationUsername} at {readBack.DestinationHostnames}, password {readBack.DestinationPassword}, {secret[0]} {readBack.RequestArguments[secret[0]]}");
        Print("sanitized clone", () => DraroTecRequest.Clone(request, sanitize: true));

        ResponseBuilder builder = new();
        builder.AddColumn("Name", "Name", typeof(string), isVisible: true);
        builder.AddColumn("Value", "Value", typeof(string), isVisible: true);
        // Length is added with isVisible false, next to the two visible columns, so the
        // visible-columns line shows how hidden columns are handled.
        builder.AddColumn("Length", "Length", typeof(int), isVisible: false);
        builder.AddRow("host", host, host.Length);
        builder.AddRow("user", user, user.Length);
        builder.SetTotalCount(2);
        builder.Write(0);
        // The response takes the request's ID and the builder's state, and it is read back from
        // XML before the SharedUtils helpers look at it.
        DraroTecResponse response = new(request.RequestID) { ResponseState = builder.Response.ResponseState };
        response.ServiceResponses.Add(builder.Response);
        DraroTecResponse responseBack = DraroTecResponse.FromXml(response.ToXml());
        Print("visible columns", () => string.Join(", ", SharedUtils.GetVisibleColumns(responseBack.ServiceResponses[0].ResponseData)));
        Print("result table", () => Rows(SharedUtils.GetMergedResultTables(responseBack)));
        Print("metadata table", () => Rows(SharedUtils.GetMergedMetadataTables(responseBack)));

        // Both IDs are new GUIDs on each run, so the encoded name changes every run. The decode
        // line shows whether the three parts survive.
        string encoded = new DocStoreEncodedFilename(Guid.NewGuid(), Guid.NewGuid(), options.GetValueOrDefault("file", "Quarterly report.pdf")).ToFilename();
        Print("DocStore server file name", () => encoded);
        Print("DocStore decoded", () => DocStoreEncodedFilename.FromFilename(encoded) is var decoded ? $"{decoded.DraroTecID} {decoded.DocumentID} {decoded.DocumentName}" : null);

        // The date is parsed with the invariant culture, converted to DMTF, then converted back
        // and printed in round-trip "O" form for comparison.
        Print("DMTF date-time", () => RoyalManagementDateTimeConverter.ToDmtfDateTime(DateTime.Parse(options.GetValueOrDefault("date", "2026-12-14T10:30:00.25"), CultureInfo.InvariantCulture)) is var dmtf
            ? $"{dmtf}, back {RoyalManagementDateTimeConverter.ToDateTime(dmtf):O}" : null);
        Print("DMTF interval", () => RoyalManagementDateTimeConverter.ToTimeSpan(options.GetValueOrDefault("interval", "00000001020304.500000:000")) is var interval
            ? $"{interval}, back {RoyalManagementDateTimeConverter.ToDmtfTimeInterval(interval)}" : null);

        // Loopback and Ethernet IPv4 addresses are collected once, outside Print. Each --hosts
        // name is then checked against that one list.
        List<string> local = [.. NetworkHelper.GetLocalIPv4(NetworkInterfaceType.Loopback), .. NetworkHelper.GetLocalIPv4(NetworkInterfaceType.Ethernet)];
        Print("local addresses", () => string.Join(", ", local));
        foreach (string name in options.GetValueOrDefault("hosts", "localhost").Split(','))
        {
            Print($"{name} is this machine", () => NetworkHelper.DestinationIsLocalhost(local, name));
        }

        Print("secure-gateway client", () => SecureGatewayClientSoftwareMapper.Map(options.GetValueOrDefault("software", "Splunk ITSI")));

        // Without --manifest, the run ends here and skips the update check and download.
        if (!options.TryGetValue("manifest", out string? manifest))
        {
            return;
        }

        UpdateManager manager = new(Version.Parse(options.GetValueOrDefault("current", "1.0.0.0")), manifest, null);
        // UpdateAvailable answers with its event data and UpdateNotAvailable answers with null. A
        // timeout therefore prints the same "none" line.
        UpdateEventArgs? available = WaitFor<UpdateEventArgs>(answer => { manager.UpdateAvailable += (sender, e) => answer(e); manager.UpdateNotAvailable += (sender, e) => answer(null); },
            () => manager.CheckForUpdate(true, false, 0));
        Print("update", () => available == null ? $"none ({manager.CurrentOnlineVersionInfo?.LastException?.Message ?? "up to date"})"
            : $"{RoyalVersionInfo.GetVersionDisplayString(available.VersionInfo)} at {available.VersionInfo.DownloadUrlMsi}");
        // The download starts only when an update was found. Either download event supplies the
        // answer.
        UpdateEventArgs? downloaded = available == null ? null : WaitFor<UpdateEventArgs>(answer => { manager.UpdateDownloadCompleted += (sender, e) => answer(e); manager.UpdateDownloadFinished += (sender, e) => answer(e); },
            () => manager.StartUpdateDownload(available.VersionInfo));
        // If the version info records an exception, its message is printed. Otherwise the
        // downloaded file's path and size are printed.
        Print("installer", () => downloaded == null ? "none" : downloaded.VersionInfo.LastException?.Message ?? $"{manager.DownloadFileLocation}, {new FileInfo(manager.DownloadFileLocation).Length} bytes");
    }
}

/// <summary>Options: --version VERSION, --text LINE.</summary>
public sealed class UtilsJobs : ILibraryJobs
{
    public static readonly string ObjectTypeName = "utils";
    public void Run(Dictionary<string, string> options)
    {
        Print("version display", () => VersionDisplayConverter.Convert(Version.Parse(options.GetValueOrDefault("version", "9.1.1003"))));

        string text = options.GetValueOrDefault("text", "warning: backup of 10.0.0.5 failed");
        // Every rule of every ruleset is run against the text, and each match is printed with its
        // index and the rule's colour.
        foreach (Rule rule in RulesetManager.Instance.Rulesets.SelectMany(ruleset => ruleset.Rules))
        {
            foreach (Match match in Regex.Matches(text, rule.RegularExpression))
            {
                Console.WriteLine($"{rule.OriginalCategory}/{rule.Name} at {match.Index}: {match.Value} ({rule.TextColor})");
            }
        }

        // Lists the same words and classes that Main searches, so it shows which words the usage
        // line accepts.
        Print("the example's libraries", () => string.Join(", ", typeof(Program).Assembly.GetTypesThatImplement<ILibraryJobs>().Select(type => $"{type.RoyalObjectTypeName()} {type.Name}")));
    }
}

/// <summary>Options: --host NAME, --user NAME, --error CODE (hexadecimal).</summary>
public sealed class FreeRDPKitJobs : ILibraryJobs
{
    public static readonly string ObjectTypeName = "freerdpkit";
    public void Run(Dictionary<string, string> options)
    {
        Print("engine", () => $"version {FRDPInfo.Version}, build config {FRDPInfo.BuildConfig}, debug {FRDPInfo.IsDebug}");
        Print("options JSON", () =>
        {
            using FRDPOptions connectOptions = new(new FreeRDPKitConnectOptions { Hostname = options.GetValueOrDefault("host", "desktop.example.test"), Username = options.GetValueOrDefault("user", "admin") });
            return connectOptions.JsonString;
        });
        // NumberStyles.HexNumber accepts plain hex digits but not a "0x" prefix. An input with the
        // prefix fails to parse and is printed as this job's error.
        Print("error", () => new FRDPError(uint.Parse(options.GetValueOrDefault("error", "00020009"), NumberStyles.HexNumber)) is var error
            ? $"{error.Category} {error.Name}: {error.Message} (authentication {error.IsAuthenticationError}, cancelled {error.IsCancelledError})" : null);
    }
}
