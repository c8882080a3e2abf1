/*
 * Describes an update channel whose Name picks a folder on the update server holding its version
 * file and signed APK.
 */
using System;

namespace CaldaFen.Classes
{
    public class VersionChannel
    {
        const string protocol = "https";
        const string server = "app-updates.example";
        const string apkID = "com.example.scannerapp-Signed.apk";

        public string Name { get; set; }
        public bool Global { get; set; }
        /// <summary>
        /// Both URLs are rebuilt on every read, so changing Name redirects them at once.
        /// </summary>
        public string Version { get {return $"{protocol}://{server}/{Name}/Version.json"; } }

        public string APK { get { return $"{protocol}://{server}/{Name}/{apkID}"; } }

    }
}
