using Android.App;
using Android.Content;
using Android.OS;
using CaldaFen.Interfaces;

namespace CaldaFen.Classes.Droid
{
    public class AutoIDTools : AndroidTools
    {
        private ScanReceiver receiver;
        private IntentFilter filter;

        #region Public Properties

        /// <summary>
        /// Indicates the specific PlatformToolsID associated with this instance
        /// </summary>
        public override PlatformToolsID PlatformToolsID => PlatformToolsID.AUTOID;

        /// <summary>
        /// Indicates whether or not this instance is currently registered to receive scan events
        /// </summary>
        public bool Registered { get; private set; }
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
            filter = new IntentFilter("com.android.server.scannerservice.broadcast");

            return Initialised = true;
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnStart() method is invoked
		/// </summary>
		public override void OnStart()
        {
            Initialise();
            Register();
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnResume() method is invoked
		/// </summary>
		public override void OnResume()
		{
            Register();
		}

        /// <summary>
        /// Registers this instance to receive scanner results as events
        /// </summary>
        private void Register()
        {
            if (!Registered)
            {
                Application.Context.RegisterReceiver(receiver, filter);

                Registered = true;
            }
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnPause() method is invoked
		/// </summary>
		public override void OnSleep()
		{
            Unregister();
		}

        /// <summary>
        /// Causes this instance to stop receiving scanner results as events
        /// </summary>
        private void Unregister()
        {
            if (Registered)
            {
                Application.Context.UnregisterReceiver(receiver);

                Registered = false;
            }
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnDestroy() method is invoked
		/// </summary>
		public override void Shutdown()
        {
            Unregister();
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnStop() method is invoked
		/// </summary>
		public override void OnStop()
        {
            Shutdown();
        }
        #endregion

        #region Supporting Classes

        /// <summary>
        /// Catches messages from the AutoID scanner and processes them into scanner events
        /// </summary>
        internal class ScanReceiver : BroadcastReceiver
        {
            #region Public Properties

            /// <summary>
            /// A reference to the instance that's running this scan receiver
            /// </summary>
            public IPlatformTools Parent { get; set; }

            #endregion

            #region Public Methods

            public override void OnReceive(Context context, Intent intent)
            {
                // Fetch the code type and scanned data that AutoID has sent to any apps that may wish to listen to the exact event
                Bundle bundle = intent.Extras;
                string sCodeType = bundle.GetString("codetype");
                string sBarcode = bundle.GetString("scannerdata");
                int length = sBarcode.Length;

                // Fetch our own app instance
                App app = Xamarin.Forms.Application.Current as App;

                app.HardwareScanEvent(sCodeType, sBarcode, length);
            }

            #endregion
        }
        #endregion
    }
}
