/*
 * Defines the integer-backed enums the DraroTec server code uses for execution, MFA, response,
 * transport, hosting and script settings.
 */
namespace CytaTro.Server.DraroTec {
    public enum ExecutionMode
    {
        Async = 0,
        Sync = 1
    }

    public enum MfaProvider
    {
        NotAvailable = 0,
        Generic_TOTP = 1,
        Yubikey = 2,
        Duo = 3
    }

    /// <summary>
    /// Every MFA return code is negative, so none of them can equal zero or a positive value.
    /// </summary>
    public enum MfaReturnCode
    {
        NotAvailable = -1,
        ConfigureMfaProviderIsNotSupportedAnymore = -2,
        NoOrWrongMfaCodeProvided = -3,
        MfaConfigurationRequiredForUser = -4,
        MfaConfigurationAlreadyExistingForUser = -5,
        MfaDeny = -6
    }

    public enum ResponseStates
    {
        State_Uninitialized = -1,
        State_Success = 0,
        /// <summary>
        /// Each error state is a separate power of two (1, 2, 4, 8, 16, 32), so states can be
        /// combined bitwise. Success (0) and Uninitialized (-1) are outside these bits.
        /// </summary>
        State_ConnectionError = 1 << 0,
        State_ModuleError = 1 << 1,
        State_UnknownError = 1 << 2,
        State_ModuleMissingError = 1 << 3,
        State_LicensingError = 1 << 4,
        State_MFAError = 1 << 5
    }

    public enum BradeVanDispatcherTransportChannel
    {
        HttpClient = 0,
        DraroTecClient = 1,
        DataLoader = 2
    }

    public enum BradeVanServiceHostingMode
    {
        /// <summary>
        /// With no explicit values, C# numbers SelfHosted 0 and Local 1. The protocol enum below
        /// likewise gives Http 0 and Https 1.
        /// </summary>
        SelfHosted,
        Local
    }

    public enum BradeVanServiceHostingProtocol
    {
        Http,
        Https
    }

    public enum ScriptLogonMode
    {
        Interactive = 0,
        Batch = 1
    }

    public enum ScriptProfileMode
    {
        Transient = 0,
        UserProfile = 1
    }
}
