using Android.App;
using Android.Content;
using Android.OS;

using CaldaFen.Interfaces;

namespace CaldaFen.Classes.Droid
{
    public class ChainwayTools : AndroidTools
    {
        private ScanReceiver receiver;
        private IntentFilter filter_barcode;
        /// <summary>
        /// Tracks whether the receiver is registered, so repeated lifecycle calls never register it
        /// twice or unregister it when it is not registered.
        /// </summary>
        private bool Registered;

        #region Public Properties

        /// <summary>
        /// Indicates the specific PlatformToolsID associated with this instance
        /// </summary>
        public override PlatformToolsID PlatformToolsID => PlatformToolsID.Chainway;

        #endregion

        #region Public Methods

        /// <summary>
        /// Initialise this instance, causing it to prepare itself for use
        /// </summary>
        public override bool Initialise()
        {
            if (Initialised)
                return true;

            receiver = new ScanReceiver { Parent = this };
            // Only broadcasts carrying this exact action reach the receiver.
            filter_barcode = new IntentFilter("com.scanner.broadcast");

            return Initialised = true;
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnResume() method is invoked
		/// </summary>
		public override void OnResume()
        {
            if (!Initialised)
                Initialise();

            // Once initialised, this will actually enable scanning without the user clicking a button
            Register();
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnPause() method is invoked
		/// </summary>
		public override void OnSleep()
		{
            Unregister();
		}

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnStart() method is invoked
		/// </summary>
		public override void OnStart()
        {
            if (!Initialised)
                Initialise();

            Register();
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnStop() method is invoked
		/// </summary>
		public override void OnStop()
        {
            Unregister();
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnDestroy() method is invoked
		/// </summary>
		public override void Shutdown()
        {
            Unregister();
        }

        private void Register()
        {
            if (!Registered)
            {
                // Registered on the application context, not an activity, so registration does not
                // depend on any single activity being alive.
                Application.Context.RegisterReceiver(receiver, filter_barcode);

                Registered = true;
            }
        }

        private void Unregister()
        {
            if (Registered)
            {
                // Android throws if the receiver is not registered, which is why this is guarded
                // by the flag.
                Application.Context.UnregisterReceiver(receiver);

                Registered = false;
            }
        }
        #endregion

        #region Supporting Classes

        internal class ScanReceiver : BroadcastReceiver
        {
            #region Public Properties

            /// <summary>
            /// A reference to the instance that's running this scan receiver
            /// </summary>
            public IPlatformTools Parent { get; set; }

            #endregion

            #region Public Methods

            /// <summary>
            /// Only scans whose state is "success" are forwarded; all other broadcasts are ignored.
            /// </summary>
            public override void OnReceive(Context context, Intent intent)
            {
                // Fetch the bundle to process
                Bundle bundle = intent.Extras;

                // Make sure that the scan was actually successful
                if (bundle.GetString("SCAN_STATE") == "success")
                {
                    string sCodeType = bundle.GetString("CODE_TYPE");
                    // Trailing whitespace is removed, so "12345\n" arrives as "12345".
                    string sBarcode = bundle.GetString("data").TrimEnd();

                    // Fetch our own app instance
                    App app = Xamarin.Forms.Application.Current as App;

                    app.HardwareScanEvent(sCodeType, sBarcode, 0);
                }
            }
            #endregion
        }
        #endregion
	}
}
