/*
 * Declares platform enums and the contract for platform services: device and hardware identity,
 * app info, lifecycle hooks, a shutter sound and update checks across version channels.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CaldaFen.Classes;
namespace CaldaFen.Interfaces
{
    public enum PlatformName
    {
        Android,
        iOS
    }

    /// <summary>
    /// Tells which tools implementation is active, reported through the PlatformToolsID property.
    /// </summary>
    public enum PlatformToolsID
    {
        Generic,
        Apple,
        AUTOID,
        Chainway
    };

    public interface IPlatformTools
    {
        public PlatformName CurrentPlatformName { get; }
        public string CurrentOS { get; }
        public PlatformToolsID PlatformToolsID { get; }
        public string HardwareVendor { get; }
        public string HardwareModel { get; }
        public IAppInfo AppInfo { get; }

        string DeviceID { get;  }
        public bool Initialised { get; }


        public bool Initialise();

        public void Shutdown();

        public void OnStart();

        public void OnSleep();

        public void OnResume();

        public void OnStop();

        public void PlayShutterSound();

        public Task<bool> IsUpdateAvailable();

        public Task<VersionInfo> GetUpdateVersionInfo();

        /// <summary>
        /// Each returned VersionChannel names a server folder from which Version.json and the APK
        /// are fetched.
        /// </summary>
        public Task<List<VersionChannel>> GetVersionChannels();
    }
}
