/*
 * Looks up localized texts by enum key. Get reads the string for the current UI culture, and
 * Format fills that string's placeholders using the current culture's number and date formatting.
 */
using System.Globalization;
using System.Resources;

/// <summary>
/// The module's texts, read from the ResL10n resource by key.
/// </summary>
internal static class ResL10n
{
    /// <summary>
    /// The base name must match the name of the resource embedded in this assembly; otherwise no
    /// key is found.
    /// </summary>
    private static readonly ResourceManager Resources = new ResourceManager("ResL10n", typeof(ResL10n).Assembly);

    public static string Get(ResKeyL10n key)
    {
        // When a key has no entry, the key's own name is returned. For example, a missing entry
        // gives back "SERVER_MODULE_PROXMOX_COMMON_ARG_INST" as the text.
        return Resources.GetString(key.ToString(), CultureInfo.CurrentUICulture) ?? key.ToString();
    }

    public static string Format(ResKeyL10n key, params object[] args)
    {
        return string.Format(CultureInfo.CurrentCulture, Get(key), args);
    }
}

/// <summary>
/// The keys of the ResL10n resource.
/// </summary>
internal enum ResKeyL10n
{
    /// <summary>
    /// Member names are used as resource keys through ToString. Renaming a member means its text is
    /// no longer found, and the name itself is shown instead.
    /// </summary>
    SERVER_MODULE_PROXMOX_INSTANCE_LIST_MODULE_NAME,
    SERVER_MODULE_PROXMOX_CHANGE_STATE_MODULE_NAME,
    SERVER_MODULE_PROXMOX_COMMON_ARG_INST,
    SERVER_MODULE_PROXMOX_COMMON_ARG_INST_DESC,
    SERVER_MODULE_PROXMOX_COMMON_ARG_NOTES,
    SERVER_MODULE_PROXMOX_COMMON_ARG_NOTES_DESC,
    SERVER_MODULE_PROXMOX_COMMON_ARG_STATE,
    SERVER_MODULE_PROXMOX_CHANGE_STATE_ARG_DESC,
    SERVER_MODULE_PROXMOX_COMMON_ARG_WAIT,
    SERVER_MODULE_PROXMOX_CHANGE_STATE_ARG_WAIT_DESC,
    SERVER_MODULE_PROXMOX_COMMON_ERR_VMID_FORMAT,
    SERVER_MODULE_PROXMOX_CHANGE_STATE_ERR_INVALID_STATE,
    SERVER_MODULE_PROXMOX_CHANGE_STATE_ERR_LXC_PAUSE
}
