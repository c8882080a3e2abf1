using System;
using Android.App;
using Android.OS;
using CaldaFen.Classes;
using CaldaFen.Classes.Droid;
using CaldaFen.Interfaces;
using CaldaFen.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(ScannerWebView), typeof(ScannerWebViewRenderer))]

namespace CaldaFen.Droid
{
    /// <summary>
    /// The launcher activity: starts the Forms app with the platform tools for this device.
    /// </summary>
    public class MainActivity : FormsAppCompatActivity
    {
        private IPlatformTools platformTools;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);

            App app = new App();
            app.PlatformTools = platformTools = CreatePlatformTools(Build.Manufacturer);
            LoadApplication(app);
        }

        /// <summary>
        /// Picks the tools whose PlatformToolsID names the device's manufacturer; any other gets GenericTools
        /// </summary>
        private static IPlatformTools CreatePlatformTools(string manufacturer)
        {
            if (manufacturer.Equals(nameof(PlatformToolsID.AUTOID), StringComparison.OrdinalIgnoreCase))
                return new AutoIDTools();
            if (manufacturer.Equals(nameof(PlatformToolsID.Chainway), StringComparison.OrdinalIgnoreCase))
                return new ChainwayTools();
            return new GenericTools();
        }

        protected override void OnStop()
        {
            platformTools.OnStop();
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            platformTools.Shutdown();
            base.OnDestroy();
        }

        /// <summary>
        /// The back key goes back in the web page while BrowserPage is on top, and otherwise pops the page
        /// </summary>
        public override void OnBackPressed()
        {
            if ((App.Current.MainPage as NavigationPage)?.CurrentPage is BrowserPage browserPage)
                browserPage.GoBack();
            else
                base.OnBackPressed();
        }
    }
}
