using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaldaFen.Classes.Resources
{
    /// <summary>
    /// Gives the image embedded in this assembly under the resource name in Source.
    /// </summary>
    [ContentProperty(nameof(Source))]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return ImageSource.FromResource(Source, typeof(ImageResourceExtension).Assembly);
        }
    }
}
