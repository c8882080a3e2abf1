/*
 * Settings page that edits the server name, port, protocol and version channel and keeps each one
 * in Preferences as AES-encrypted text. On appearing, LoadSettings fills the controls while the
 * Loading flag is set, then swaps in the channel list fetched from the platform. Saving checks the
 * server name, encrypts each value and pops the page. The public static overloads build their own
 * Aes from AesKey and AesIV, so other code can read or write the same stored values.
 */
using CaldaFen.Classes;
using CaldaFen.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Xamarin.Essentials;

namespace CaldaFen.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// The value stored under each key is the encrypted form, not plain text.
        /// </summary>
        public const string serverKey = "Server";
        public const string portKey = "Port";
        public const string protocolKey = "Protocol";
        public const string channelKey = "Channel";

        public SettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True while controls are set from code; both change handlers check it, so loading neither
        /// enables Save nor resets the port.
        /// </summary>
        private bool Loading { get; set; }

        private async void LoadSettings()
        {
            Loading = true;
            using Aes aes = Aes.Create();
            aes.Key = AesKey;
            aes.IV = AesIV;
            ServerName.Text = LoadSingleSetting(aes, serverKey, "0.0.0.0");
            // The port is set before the protocol, and because Loading is true, ProtocolChanged
            // won't overwrite the loaded port with 443 or 80.
            ServerPort.Text = LoadSingleSetting(aes, portKey, "443");
            Protocol.SelectedItem = LoadSingleSetting(aes, protocolKey, "HTTPS");
            Channel.ItemsSource = new List<string>() {
                "Release"
            };
            // Selected after each new list, since replacing the list clears the selection.
            Channel.SelectedItem = LoadSingleSetting(aes, channelKey, "Release");

            // Save stays disabled until the user edits a value.
            SaveButton.IsEnabled = Loading = false;

            // The aes from the using declaration lives until the method ends, after this await, so
            // it can still decrypt the channel below.
            List<VersionChannel> channels = await (Application.Current as App).PlatformTools.GetVersionChannels();

            if (channels != null)
            {
                Loading = true;
                Channel.ItemsSource = channels.ConvertAll(c => c.Name);
                Channel.SelectedItem = LoadSingleSetting(aes, channelKey, "Release");
                Loading = false;
            }
        }

        private void SaveSettings()
        {
            using Aes aes = Aes.Create();
            aes.Key = AesKey;
            aes.IV = AesIV;
            SaveSingleSetting(aes, serverKey, ServerName.Text);
            SaveSingleSetting(aes, portKey, ServerPort.Text);
            SaveSingleSetting(aes, protocolKey, (string)Protocol.SelectedItem);
            SaveSingleSetting(aes, channelKey, (string)Channel.SelectedItem);
        }

        /// <summary>
        /// Both the key and the IV are rebuilt on every access; the UTF-8 bytes of the key string
        /// must be a valid AES key length (16, 24 or 32 bytes).
        /// </summary>
        public static byte[] AesKey { get => Encoding.UTF8.GetBytes( "AES_KEY_PLACEHOLDER_32_BYTES_XXX"); }

        /// <summary>
        /// Only the first 16 UTF-8 bytes are kept, the single AES block an IV requires.
        /// </summary>
        public static byte[] AesIV { get => Encoding.UTF8.GetBytes( "^\"ôbì\bý\nq¦!Øn\u0001,bK\u000b")[..16]; }

        public static void SaveSingleSetting(string key, string value)
        {
            using Aes aes = Aes.Create();
            aes.Key = AesKey;
            aes.IV = AesIV;
            SaveSingleSetting(aes, key, value);
        }

        /// <summary>
        /// An empty key or value writes nothing, so any value stored earlier stays in place.
        /// </summary>
        private static void SaveSingleSetting(Aes aes, string key, string value)
        {
            if ((key != "") && (value != ""))
            {
                try
                {
                    using MemoryStream stream = new MemoryStream();
                    // The writer and CryptoStream are disposed before ToArray so that the final
                    // padded block is flushed; ToArray still works on the closed MemoryStream.
                    using (CryptoStream cs = new CryptoStream(stream, aes.CreateEncryptor(aes.Key, aes.IV), CryptoStreamMode.Write))
                    using (StreamWriter sw = new StreamWriter(cs))
                    {
                        //Write all data to the stream.
                        sw.Write(value);
                    }
                    // The ciphertext is stored as dot-joined decimal bytes; for example, bytes 12,
                    // 255, 3 become "12.255.3".
                    Preferences.Set(key, string.Join<Byte>(".", stream.ToArray()));
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public static string LoadSingleSetting(string key, string defaultValue)
        {
            using Aes aes = Aes.Create();
            aes.Key = AesKey;
            aes.IV = AesIV;
            return LoadSingleSetting(aes, key, defaultValue);
        }

        private static string LoadSingleSetting(Aes aes, string key, string defaultValue)
        {
            // Reverses that format by splitting on '.', parsing each byte and decrypting. A
            // missing key returns defaultValue, and a malformed entry makes byte.Parse throw.
            if (Preferences.ContainsKey(key))
            {
                using MemoryStream stream = new MemoryStream(
                    Preferences.Get(key, "").Split('.').ToList().ConvertAll(s => byte.Parse(s)).ToArray()
                );
                using CryptoStream cs = new CryptoStream(stream, aes.CreateDecryptor(aes.Key, aes.IV), CryptoStreamMode.Read);
                using StreamReader sr = new StreamReader(cs);
                //Read all data from the stream.
                return sr.ReadToEnd();
            }
            else
            {
                return defaultValue;
            }
        }

        private void SaveButton_Clicked(object sender, EventArgs e)
        {
            string server = ServerName.Text.Trim();
            if (server == "")
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("ServerName", "Must not be blank", "Cancel");
                });
            }
            else
            {
                // A name containing ':', '/' or '\' (such as "host:8080") neither saves nor closes
                // the page, and no alert is shown.
                if (server.IndexOfAny(":/\\".ToCharArray()) == -1)
                {
                    SaveSettings();
                    Navigation.PopAsync();
                }
            }
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private void ValueChangedDefault(object sender, EventArgs e)
        {
            if (!Loading)
            {
                SaveButton.IsEnabled = true;
            }
        }

        private void ProtocolChanged(object sender, EventArgs e)
        {
            if (!Loading)
            {
                ValueChangedDefault(sender, e);
                // Choosing HTTPS sets the port to 443 and any other protocol sets it to 80,
                // replacing a port the user typed.
                ServerPort.Text = (Protocol.SelectedItem as string).Equals("HTTPS") ? "443" : "80";
            }
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // This runs on every appearance, so coming back to the page reloads the stored values
            // over any unsaved edits.
            LoadSettings();
        }

        private void PINChange_Clicked(object sender, EventArgs e)
        {
        }
    }
}
