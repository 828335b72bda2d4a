/*
 * Reports the native library's version, build configuration and debug flag, queried from native
 * code on each read.
 */
using static ValviRex.FreeRDPKit.FreeRDPKit;

namespace ValviRex.FreeRDPKit;

public static class FRDPInfo
{
    public static string? Version => frdp_info_version_get_copy();

    public static string? BuildConfig => frdp_info_build_config_get_copy();

    public static bool IsDebug => frdp_info_is_debug_get() != 0;
}
