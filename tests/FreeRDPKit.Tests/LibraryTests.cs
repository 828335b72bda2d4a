/*
 * Checks the library-level parts of FreeRDPKit: version and build info, the meaning of error code
 * 0, the shared logger, and the two ways of building FRDPOptions. The logger test runs real
 * connects through RemoteSession and changes the process-wide FRDPLogger.Shared, so it saves
 * LogLevel and restores it, and clears Delegate, in a finally block.
 */
using System.Collections.Concurrent;
using ValviRex.FreeRDPKit;

namespace FreeRDPKit.Tests;

public class LibraryTests
{
    [Fact]
    public void Info_reads_the_engine_version_and_build()
    {
        Assert.False(string.IsNullOrWhiteSpace(FRDPInfo.Version));
        // BuildConfig must match IsDebug, so a Debug build reads "Debug" and any other build reads
        // "Release".
        Assert.Equal(FRDPInfo.IsDebug ? "Debug" : "Release", FRDPInfo.BuildConfig);
    }

    [Fact]
    public void Error_zero_is_success_and_no_kind_of_failure()
    {
        var error = new FRDPError(0);

        Assert.Equal("SUCCESS", error.Name);
        Assert.False(string.IsNullOrEmpty(error.Message));
        Assert.False(error.IsCancelledError || error.IsAuthenticationError || error.IsCertificateDistrustedError ||
                     error.IsPotentialSecurityNegotiationError || error.IsUserTriggeredDisconnectError);
    }

    [Fact]
    public void Logger_passes_entries_at_or_above_its_level_to_its_delegate()
    {
        var entries = new ConcurrentQueue<(string Message, FRDPLogSeverity Severity)>();
        using var loggerDelegate = new FRDPLoggerDelegate { AddLogEntry = (_, message, severity) => entries.Enqueue((message, severity)) };
        var logger = FRDPLogger.Shared;
        // The old level is kept so the finally block can give later tests the shared logger as it
        // was.
        var level = logger.LogLevel;
        try
        {
            logger.LogLevel = FRDPLogSeverity.Info;
            logger.Delegate = loggerDelegate;
            Assert.Equal(FRDPLogSeverity.Info, FRDPLogger.Shared.LogLevel);

            using (var remote = new RemoteSession())
                remote.Connect();

            // The connect logs the host and port from RemoteSession's options at Info, and nothing
            // below Info may get through.
            Assert.Contains(entries, entry => entry.Message.Contains("desk.test:3390") && entry.Severity == FRDPLogSeverity.Info);
            Assert.DoesNotContain(entries, entry => entry.Severity < FRDPLogSeverity.Info);

            // Once the threshold is raised to Error, a successful connect produces no entry at
            // all.
            logger.LogLevel = FRDPLogSeverity.Error;
            entries.Clear();
            using (var remote = new RemoteSession())
                remote.Connect();

            Assert.Empty(entries);
        }
        finally
        {
            logger.Delegate = null;
            logger.LogLevel = level;
        }
    }

    [Fact]
    public void Options_from_json_keep_the_json_and_read_the_screen_width()
    {
        const string json = """{"hostname":"desk.test","screenWidth":1280,"username":"\u00e9mile"}""";
        using var options = new FRDPOptions(json);

        Assert.Equal(1280u, options.ScreenWidth);
        Assert.Equal(json, options.JsonString);

        // The native engine refuses JSON that is not an object; the options then act as disposed.
        using var broken = new FRDPOptions("{\"hostname\":");
        Assert.Throws<ObjectDisposedException>(() => broken.ScreenWidth);
    }

    [Fact]
    public void Options_from_connect_options_are_validated_and_sent_as_json()
    {
        using var options = new FRDPOptions(new FreeRDPKitConnectOptions { Hostname = "desk.test", ScreenWidth = 1600, KeepAliveInterval = TimeSpan.FromMinutes(2) });

        Assert.Equal(1600u, options.ScreenWidth);
        Assert.Contains("\"hostname\":\"desk.test\"", options.JsonString);
        // A KeepAliveInterval of two minutes is written as whole seconds, 120.
        Assert.Contains("\"keepAliveInterval\":120", options.JsonString);
        // Properties left unset, such as the config path, are left out of the JSON.
        Assert.DoesNotContain("configPath", options.JsonString);

        // Options without a Hostname are rejected, and so is gateway usage Always when no gateway
        // is set.
        Assert.Throws<ArgumentException>(() => new FRDPOptions(new FreeRDPKitConnectOptions()));
        Assert.Throws<ArgumentException>(() => new FRDPOptions(new FreeRDPKitConnectOptions { Hostname = "desk.test", GatewayUsageMethod = FRDPGatewayUsageMethod.Always }));
        // A ColorDepth outside the enum's values fails, and its ParamName points at the property.
        var outOfRange = Assert.Throws<ArgumentOutOfRangeException>(() => new FRDPOptions(new FreeRDPKitConnectOptions { Hostname = "desk.test", ColorDepth = (FRDPColorDepth)12 }));
        Assert.Equal("options.ColorDepth", outOfRange.ParamName);
    }
}
