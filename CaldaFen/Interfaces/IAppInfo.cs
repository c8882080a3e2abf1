/*
 * Exposes the running app's version details, version number and build number.
 */
namespace CaldaFen.Interfaces
{
    public interface IAppInfo
    {

        VersionInfo VersionInfo { get; }

        string VersionNumber { get; }

        string BuildNumber { get; }
    }
}
