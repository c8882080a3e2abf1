/*
 * Reads this app's package information once, at construction, and exposes its version name, its
 * long version code as a build number, and a VersionInfo built from both.
 */
using AndroidX.Core.Content.PM;
using Android.Content.PM;
using Xamarin.Forms;
using CaldaFen;
using Android.Content;
using Android.App;
using CaldaFen.Interfaces;
using System.Linq;

namespace CaldaFen.Classes.Droid
{
	public class AppInfo : IAppInfo
	{
		private PackageInfo _packageInfo;

		public AppInfo()
        {
			Context context = Android.App.Application.Context;

			_packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
		}

		public string BuildNumber
		{
			get { return PackageInfoCompat.GetLongVersionCode(_packageInfo).ToString(); }
		}

		public string VersionNumber
		{
			get { return _packageInfo.VersionName;  }
		}

        public VersionInfo VersionInfo
        {
            get { 
				string[] VersionChunks = _packageInfo.VersionName.Trim().Split('.');

				// Counts the leading digits of the third dot-separated part so any suffix is
				// dropped: "1.4.7-beta" gives Patch 7. The version name must have at least three
				// parts.
				int FirstIndexOfNonDigit = VersionChunks[2].TakeWhile(char.IsDigit).Count();

                return new VersionInfo { 
					Major = long.Parse(VersionChunks[0]),
					Minor = long.Parse(VersionChunks[1]),
					Patch = long.Parse(VersionChunks[2].Substring(0, FirstIndexOfNonDigit)),
					Build = PackageInfoCompat.GetLongVersionCode(_packageInfo),
					Channel = "",
				};
			}
		}
	}
}
