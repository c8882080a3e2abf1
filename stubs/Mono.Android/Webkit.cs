// Stand-in for Android's system WebView (Mono.Android's Android.Webkit): it fetches pages over
// HTTP with HttpClient and has no JavaScript engine, so scripts are printed and answer null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Android.Content;
using Android.OS;

namespace Android.Webkit
{
    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(object value);
    }

    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
    }

    public class WebResourceResponse
    {
        /// <summary>
        /// Only the status code and reason are kept. The MIME type, encoding, headers and data that
        /// Android's response would give the page are dropped here.
        /// </summary>
        public WebResourceResponse(string mimeType, string encoding, int statusCode, string reasonPhrase, IDictionary<string, string> responseHeaders, Stream data)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public int StatusCode { get; }
        public string ReasonPhrase { get; }
    }

    public class WebViewClient
    {
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;

        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
    }

    public class WebView
    {
        static readonly HttpClient http = new HttpClient();

        readonly List<string> history = new List<string>();
        int current = -1;
        WebViewClient client = new WebViewClient();

        public WebView(Context context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url => current >= 0 ? history[current] : null;

        /// <summary>Set by the Forms renderer: asked before each load (false cancels it), told after.</summary>
        public Func<string, bool> Starting { get; set; }
        public Action<string, bool> Finished { get; set; }

        public void SetWebViewClient(WebViewClient client) => this.client = client;

        public bool CanGoBack() => current > 0;

        public void LoadUrl(string url) => Load(url, () => {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(url);
            current++;
        });

        public void Reload()
        {
            if (Url != null)
                Load(Url, () => { });
        }

        public void GoBack()
        {
            if (CanGoBack())
                Load(history[current - 1], () => current--);
        }

        /// <summary>A navigation the page starts (a link or a script): the client may keep the view where it is.</summary>
        public void Navigate(string url)
        {
            if (client.ShouldOverrideUrlLoading(this, new Request(url)))
                Console.WriteLine($"webview: stayed, not loading {url}");
            else
                LoadUrl(url);
        }

        /// <summary>
        /// Android's WebView would run the script and hand the callback its result. This stub has
        /// no script engine: it prints the script with its whitespace collapsed and always passes
        /// null.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback callback)
        {
            Console.WriteLine($"webview: script {string.Join(" ", script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))}");
            callback?.OnReceiveValue(null);
        }

        void Load(string url, Action moved)
        {
            if (Starting?.Invoke(url) == false)
                return;
            Looper.RunInBackground(() => {
                string outcome;
                bool success = true;
                try {
                    WebResourceResponse intercepted = client.ShouldInterceptRequest(this, new Request(url));
                    if (intercepted != null)
                        outcome = $"{intercepted.StatusCode} {intercepted.ReasonPhrase}";
                    else
                        using (HttpResponseMessage response = http.GetAsync(url).Result)
                            outcome = $"{(int)response.StatusCode} {response.ReasonPhrase}";
                } catch (Exception e) {
                    outcome = $"failed: {e.GetBaseException().Message}";
                    success = false;
                }
                Looper.Post(() => {
                    moved();
                    Console.WriteLine($"webview: loaded {url} {outcome}");
                    Finished?.Invoke(url, success);
                });
            });
        }

        class Request : IWebResourceRequest
        {
            public Request(string url) => Url = Android.Net.Uri.Parse(url);

            public Android.Net.Uri Url { get; }
        }
    }
}
