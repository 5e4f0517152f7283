/*
 * XAML markup extension that looks up its Text as a key in the embedded AppResources resources,
 * using the culture from the platform ILocalize service on iOS and Android, and returns the key
 * itself when no entry exists.
 */
using PriviLia.Services;
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Helpers
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        /// <summary>
        /// Stays null on other platforms, so ResourceManager falls back to the current UI culture.
        /// </summary>
        private readonly CultureInfo? ci = null;

        const string ResourceId = "PriviLia.AppResources";

        /// <summary>
        /// Shared by all instances and created on the first lookup.
        /// </summary>
        static readonly Lazy<ResourceManager> ResMgr = new Lazy<ResourceManager>(
            () => new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly));

        public TranslateExtension()
        {
            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android)
            {
                ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            }
        }

        public string? Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
            {
                return "";
            }

            string? translation = ResMgr.Value.GetString(Text ?? "", ci);

            if (translation == null)
            {
                translation = Text; // HACK: returns the key, which GETS DISPLAYED TO THE USER
            }
            return translation;
        }
    }
}
