/*
 * Status values of a firmware connection and the four queries that HeciWrapper answers through it.
 */
namespace DiscoveryTool.DataAccess.MeData
{
    public enum HeciStatus
    {
        SUCCESS,
        DRIVER_OPENED_SUCCESSFULLY,
        NoDriver,
        CLIENT_NOT_FOUND
    };

    public interface IFwInfo
    {
        HeciStatus GetStatus();
        Versions GetVersions();
        uint GetSvn();
        bool IsSptLp();
    }
}
