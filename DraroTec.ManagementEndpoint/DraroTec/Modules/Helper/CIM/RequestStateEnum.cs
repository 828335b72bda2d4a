/*
 * Byte-backed status codes 0 to 2; the default value, zero, is InProgress.
 */
namespace DraroTec.Modules.Helper.CIM
{
    public enum RequestStateEnum : byte
    {
        InProgress = 0,
        Completed = 1,
        Failed = 2,
    }
}
