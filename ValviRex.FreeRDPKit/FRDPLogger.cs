/*
 * Wraps the native shared logger so callers can read and set its log level and attach a logger
 * delegate. Each read of Shared builds a new wrapper around whatever pointer
 * frdp_logger_shared_get returns.
 */
using System;

using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

public sealed class FRDPLogger
{
    readonly unsafe void* _instance;

    private unsafe FRDPLogger(void* instance)
    {
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));

        _instance = instance;
    }

    public static unsafe FRDPLogger Shared => new(frdp_logger_shared_get());

    public unsafe FRDPLogSeverity LogLevel
    {
        get
        {
            // The native int level is cast straight to FRDPLogSeverity with no range check.
            return (FRDPLogSeverity)frdp_logger_log_level_get(_instance);
        }
        set
        {
            frdp_logger_log_level_set(_instance, (int)value);
        }
    }

    public unsafe FRDPLoggerDelegate? Delegate
    {
        set
        {
            // Assigning null passes a null pointer to native code. The setter keeps no managed
            // reference to value.
            void* loggerDelegatePointer = value == null ? null : value.Instance;
            frdp_logger_delegate_set(_instance, loggerDelegatePointer);
        }
    }
}
