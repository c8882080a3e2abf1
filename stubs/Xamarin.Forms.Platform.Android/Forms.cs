// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android, not served here):
// fills Device.PlatformServices with the device's main thread, shows pages and their alerts, and
// creates the renderer registered for each WebView it shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            // Fixed to Phone in this stub, whereas the real Forms.Init picks the idiom from the
            // device, for example Tablet on a large screen.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary in this stub; the real provider fills in the system styles
            /// behind Device.Styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class ScreenInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(Android.HostDevice.ScreenWidth, Android.HostDevice.ScreenHeight);
            public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / ScalingFactor, PixelScreenSize.Height / ScalingFactor);
            public override double ScalingFactor => Android.HostDevice.Density;
        }

        class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => Thread.CurrentThread != Looper.Thread;
            /// <summary>
            /// Always Light in this stub; the real service reports whether the device uses a light
            /// or dark theme.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => Looper.Post(action);
            /// <summary>
            /// Throws in this stub, so anything that needs a ticker, such as Forms animations,
            /// fails; the real platform returns a working ticker.
            /// </summary>
            public Ticker CreateTicker() => throw new NotSupportedException();
            public System.Reflection.Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLower();
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch {
                NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Large => 22, _ => 14
            };
            /// <summary>
            /// Gives Color.Default for every name in this stub, unlike the real platform, which
            /// looks the name up among Android's colors.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;
            public Task<System.IO.Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            /// <summary>
            /// Throws in this stub; the real platform hands the URI to Android to open in another
            /// app.
            /// </summary>
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();
            /// <summary>
            /// Does nothing in this stub; the real platform finishes the activity.
            /// </summary>
            public void QuitApplication() { }
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
                new SizeRequest(new Size(Math.Max(view.WidthRequest, 0), Math.Max(view.HeightRequest, 0)));
            /// <summary>
            /// Throws in this stub, unlike Device.StartTimer on the real platform, which calls back
            /// on the main thread at each interval for as long as the callback returns true.
            /// </summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool paused;

        /// <summary>The alert shown last and not yet answered.</summary>
        public static AlertArguments Alert { get; private set; }

        /// <summary>The page on top, as the person holding the device sees it.</summary>
        public static Page ShownPage => (Application.Current?.MainPage as NavigationPage)?.CurrentPage ?? Application.Current?.MainPage;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            // In this stub an alert is only stored and printed, and Answer settles it; the real
            // activity shows it as an Android dialog.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => {
                Alert = alert;
                Console.WriteLine($"alert: {alert.Title} | {alert.Message.Replace("\n", " | ")} | [{string.Join("] [", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]");
            });
            application.SendStart();
            if (application.MainPage is NavigationPage navigation) {
                navigation.Pushed += (s, e) => Shown(navigation.Pages.Reverse().Skip(1).FirstOrDefault());
                navigation.Popped += (s, e) => Shown(e.Page);
                navigation.PoppedToRoot += (s, e) => Shown(null);
            }
            Shown(null);
        }

        /// <summary>Answers the open alert with one of its buttons.</summary>
        public static bool Answer(string button)
        {
            AlertArguments alert = Alert;
            if (alert == null || (button != alert.Accept && button != alert.Cancel))
                return false;
            Alert = null;
            alert.SetResult(button == alert.Accept);
            return true;
        }

        void Shown(Page hidden)
        {
            hidden?.SendDisappearing();
            Page page = ShownPage;
            Console.WriteLine($"page: {page.GetType().Name}");
            // Renderers mark what they show as platform-enabled; only then does Forms lay it out.
            foreach (VisualElement element in Descendants(Application.Current).OfType<VisualElement>())
                typeof(VisualElement).GetProperty("IsPlatformEnabled").SetValue(element, true);
            page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            foreach (WebView webView in Descendants(page).OfType<WebView>())
                WebViewRenderer.For(webView);
            Application.Current.MainPage.SendAppearing();
            page.SendAppearing();
        }

        public static IEnumerable<Element> Descendants(Element element)
        {
            IEnumerable<Element> children = ((IElementController)element).LogicalChildren;
            if (element is TableView table)
                children = table.Root.SelectMany(section => section).Cast<Element>();
            else if (element is ViewCell cell)
                children = new[] { cell.View };
            foreach (Element child in children.Where(c => c != null)) {
                yield return child;
                foreach (Element e in Descendants(child))
                    yield return e;
            }
        }

        protected override void OnResume()
        {
            if (paused)
                application?.SendResume();
            paused = false;
        }

        protected override void OnPause()
        {
            paused = true;
            application?.SendSleep();
        }

        protected override void OnDestroy() => MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);

        public override void OnBackPressed()
        {
            if (!(Application.Current?.MainPage?.SendBackButtonPressed() ?? false))
                base.OnBackPressed();
        }
    }

    /// <summary>Joins a Forms WebView to the system web view that CreateNativeControl gives.</summary>
    public class WebViewRenderer
    {
        static readonly Dictionary<WebView, WebViewRenderer> renderers = new Dictionary<WebView, WebViewRenderer>();
        bool ignoreSource;

        public WebViewRenderer(Context context) => Context = context;

        protected Context Context { get; }
        public WebView Element { get; private set; }
        public global::Android.Webkit.WebView Control { get; private set; }

        protected virtual global::Android.Webkit.WebView CreateNativeControl() => new global::Android.Webkit.WebView(Context);

        /// <summary>The renderer of a web view, made the first time it is shown.</summary>
        public static WebViewRenderer For(WebView element)
        {
            if (!renderers.TryGetValue(element, out WebViewRenderer renderer)) {
                Type type = Registrar.Registered.GetHandlerType(element.GetType()) ?? typeof(WebViewRenderer);
                renderers[element] = renderer = (WebViewRenderer)Activator.CreateInstance(type, Forms.Context);
                renderer.SetElement(element);
            }
            return renderer;
        }

        void SetElement(WebView element)
        {
            IWebViewController controller = element;
            Element = element;
            Control = CreateNativeControl();
            Control.Starting = url => {
                var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
                controller.SendNavigating(args);
                return !args.Cancel;
            };
            Control.Finished = (url, success) => {
                // The element's Source follows the page shown, without loading it again.
                ignoreSource = true;
                ((IElementController)element).SetValueFromRenderer(WebView.SourceProperty, new UrlWebViewSource { Url = url });
                ignoreSource = false;
                controller.CanGoBack = Control.CanGoBack();
                controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url,
                    success ? WebNavigationResult.Success : WebNavigationResult.Failure));
            };
            controller.EvaluateJavaScriptRequested += script => {
                var result = new TaskCompletionSource<string>();
                Control.EvaluateJavascript(script, new Callback(result));
                return result.Task;
            };
            controller.ReloadRequested += (s, e) => Control.Reload();
            controller.GoBackRequested += (s, e) => Control.GoBack();
            element.PropertyChanged += (s, e) => {
                if (e.PropertyName == WebView.SourceProperty.PropertyName && !ignoreSource)
                    Load();
            };
            Load();
        }

        void Load()
        {
            if (Element.Source is UrlWebViewSource source && !string.IsNullOrEmpty(source.Url))
                Control.LoadUrl(source.Url);
        }

        class Callback : global::Android.Webkit.IValueCallback
        {
            readonly TaskCompletionSource<string> result;

            public Callback(TaskCompletionSource<string> result) => this.result = result;

            public void OnReceiveValue(object value) => result.SetResult(value as string);
        }
    }
}
