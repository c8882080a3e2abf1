using Android.Content;
using Android.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CaldaFen.Interfaces;
using CaldaFen.Pages;
using Xamarin.Essentials;

using Application = Android.App.Application;

namespace CaldaFen.Classes.Droid
{
    public abstract class AndroidTools : IPlatformTools
    {
        private static readonly AppInfo appInfo = new AppInfo();

        private static readonly MediaActionSound sound = new MediaActionSound();

        #region Public Properties

        /// <summary>
        /// Identifies the platform that we're currently running on
        /// </summary>
        public PlatformName CurrentPlatformName => PlatformName.Android;

        /// <summary>
        /// Identifies the OS that we're currently running on, including version number if possible
        /// </summary>
        public string CurrentOS => $"{DeviceInfo.Platform} {DeviceInfo.VersionString}";

        /// <summary>
        /// Indicates the specific PlatformToolsID associated with this instance
        /// </summary>
        public abstract PlatformToolsID PlatformToolsID { get; }

        /// <summary>
        /// Identifies the vendor of the hardware
        /// </summary>
        public string HardwareVendor => DeviceInfo.Manufacturer;

        /// <summary>
        /// Identifies the model of the hardware
        /// </summary>
        public string HardwareModel => DeviceInfo.Model;

        /// <summary>
        /// Returns a reference to an object holding app version information
        /// </summary>
        public IAppInfo AppInfo => appInfo;

        /// <summary>
        /// Identifies the reported unique device identifier that we can use when sending device-unique signals (such as registering for notifications).  This is nominally IMEI_SV, but
        /// that's no longer supported, so we fall back to Android_ID instead.
        /// </summary>
        public string DeviceID => Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

        /// <summary>
        /// Indicates whether we've been successfully initialised
        /// </summary>
        public bool Initialised { get; protected set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initialise this instance, causing it to prepare itself for use
        /// </summary>
        /// <returns>True if this completes successfully, false otherwise</returns>
        public abstract bool Initialise();

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnResume() method is invoked
		/// </summary>
		public abstract void OnResume();

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnPause() method is invoked
		/// </summary>
		public abstract void OnSleep();

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnStart() method is invoked
		/// </summary>
		public abstract void OnStart();

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnStop() method is invoked
		/// </summary>
		public abstract void OnStop();

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnDestroy() method is invoked
		/// </summary>
		public abstract void Shutdown();

		/// <summary>
		/// Plays the system shutter sound
		/// </summary>
		public void PlayShutterSound()
		{
            // Get the current notification volume
            Context context = Application.Context;
    		AudioManager audioManager = (AudioManager) context.GetSystemService(Context.AudioService);

            int volume = audioManager.GetStreamVolume(Android.Media.Stream.Notification);

            // Play only if the volume is sufficient
            if (volume != 0)
    			sound.Play(MediaActionSoundType.ShutterClick);
		}

        /// <summary>
        /// Checks to see if an update is available
        /// </summary>
        /// <returns>True if an update is available, false otherwise</returns>
        public async Task<bool> IsUpdateAvailable()
        {
            // Download the version manifest
            VersionInfo current = AppInfo.VersionInfo;
            VersionInfo latest = await GetUpdateVersionInfo();

            // Check to see if the latest is more recent than the current version
            return (latest > current);
        }

        /// <summary>
        /// Downloads the requested file into a single C# string
        /// </summary>
        /// <param name="url">URL of the file to download</param>
        /// <returns>The content of the file, or null if the server didn't report success</returns>
        private async Task<string> DownloadFileAsString(string url)
        {
            using HttpClient client = new HttpClient();

            // Create the request, and connect to the server
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            using HttpResponseMessage response = await client.GetAsync(url);

            // Check the response to see if there was an exception, and handle it
            if (response.IsSuccessStatusCode)
            {
                string content = await response.Content.ReadAsStringAsync();

                return content;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns version information on the latest update
        /// </summary>
        /// <returns>Information on the latest available update; this may differ from the current version number</returns>
        public async Task<VersionInfo> GetUpdateVersionInfo()
        {
            // Download the channel information and get the channel name that we're interested in; if none is set, use the release channel
            List<VersionChannel> versionChannels = await GetVersionChannels();
            string channelName = SettingsPage.LoadSingleSetting("Channel", "Release");
            string channelURL = versionChannels.Find(c => c.Name.Equals(channelName))?.Version;

            // Now download the version manifest for that channel, if the server still lists it; it
            // stays null if the server can't be reached
            string versionManifest = null;
            try
            {
                versionManifest = channelURL == null ? null : await DownloadFileAsString(channelURL);
            }
            catch (Exception) { }

            // Return it, if the version info download succeeded
            if (!String.IsNullOrEmpty(versionManifest))
            {
                try
                {
                    VersionInfo info = JsonConvert.DeserializeObject<VersionInfo>(versionManifest);

                    return info;
                }
                catch (Exception) { }
            }

            // Default to this app's basic information on an error
            return new AppInfo().VersionInfo;
        }

        /// <summary>
        /// Given a full list of channels available, attempts to locate any for which this device has been elevated
        /// </summary>
        /// <returns>A list of channels that may or may not be available to this device</returns>
        public async Task<List<VersionChannel>> GetVersionChannels()
        {
            // Obtain device ID
            string deviceID = DeviceID;

            // Download both the list of available channels and the list of guests
            string sFullChannelList = string.Empty;
            string sFullGuestList = string.Empty;

            // Both of these may end up either empty, or null.  That's not an error (and won't become one later when we try to use them)
            try
            {
                sFullChannelList = await DownloadFileAsString("https://updates.example/Channels.json");
                sFullGuestList = await DownloadFileAsString("https://updates.example/Guests.json");
            }
            catch (Exception) { }

            List<string> privateChannels = null;
            if (deviceID != string.Empty)
            {
                // Convert that channel list to an internal structure
                try
                {
                    ChannelGuestsContainer guestsContainer = JsonConvert.DeserializeObject<ChannelGuestsContainer>(sFullGuestList) ?? new ChannelGuestsContainer();

                    // Locate any guest entry associated with this device
                    privateChannels = guestsContainer.Guests.Where(guest => guest.Members.Contains(deviceID)).Select(guest => guest.Channels.ToList()).SelectMany(c => c).Distinct().ToList();
                }
                catch (Exception) { }
            }

            // The available channel list is critical; if we can't download that, we have no choice but to fall back to a default list
            try
            {
                VersionChannelContainer channelContainer = JsonConvert.DeserializeObject<VersionChannelContainer>(sFullChannelList) ?? new VersionChannelContainer();

                if (channelContainer?.Channels.Any() != true)
                {
                    // Default list
                    return new List<VersionChannel> {
                        new VersionChannel { Name = "Release" }
                    };
                }
                else
                {
                    if (privateChannels == null)
                        return channelContainer.Channels.Where(channel => channel.Global).ToList();
                    else
                        // All channels where the associated guest list contains this device identifier
                        return channelContainer.Channels.Where(channel => (channel.Global || privateChannels.Contains(channel.Name))).ToList();
                }
            }
            catch (Exception) { }

            // Really, this can only be hit if our own update server is down
            return new List<VersionChannel> {
                new VersionChannel { Name = "Release" }
            };
        }
        #endregion

        #region Supporting Classes

        private class VersionChannelContainer
        {
            public VersionChannel[] Channels { get; set; }
        }

        private class ChannelGuestsContainer
        {
            public ChannelGuest[] Guests { get; set; }
        }

        private class ChannelGuest
        {
            public string Group { get; set; }
            public string[] Channels { get; set; }
            public string[] Members { get; set; }
        }
        #endregion
    }
}
