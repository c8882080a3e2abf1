using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;
using CaldaFen.Pages;
using CaldaFen.Interfaces;
using Application = Xamarin.Forms.Application;

namespace CaldaFen
{
    public partial class App : Application
    {

        // grab references to App level services we use.
        // These can't be initted at compile-time (putting them
        // in App.xaml), but much be initted at run-time.
        public IPlatformTools PlatformTools { get; set; }

        public App()
        {
            // Load App.xaml resources first so the navigation bar style applies to the page below.
            InitializeComponent();
            MainPage = new NavigationPage(new BrowserPage());

            // REQD for Android keyboard handling to work with events.
            On<Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
        }

        /// <summary>
        /// Root page, not top page, gets scans; a failed cast here leaves null and throws.
        /// </summary>
        public void HardwareScanEvent(string codeType, string codeValue, int codeLength)
        {
            // let the hardware scan handler process the code
            ((MainPage as NavigationPage).RootPage as IScanResponseHandler).ProcessScannerResult(codeType, codeValue);
        }

        protected override void OnStart()
        {
            // PlatformTools is assigned after construction, so lifecycle calls before then are
            // skipped.
            PlatformTools?.OnStart();
        }

        protected override void OnSleep()
        {
            PlatformTools?.OnSleep();
        }

        protected override void OnResume()
        {
            PlatformTools?.OnResume();
        }
    }
}
