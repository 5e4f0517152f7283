// Stand-in for the Plugin.Multilingual package (not served): the phone's language setting.
// DeviceCultureInfo is the current UI culture of this process unless the phone host sets it.
using System.Globalization;

namespace Plugin.Multilingual
{
    public static class CrossMultilingual
    {
        public static IMultilingual Current { get; } = new Multilingual();
    }

    public interface IMultilingual
    {
        CultureInfo DeviceCultureInfo { get; set; }
    }

    class Multilingual : IMultilingual
    {
        CultureInfo _deviceCultureInfo;

        public CultureInfo DeviceCultureInfo
        {
            get => _deviceCultureInfo ?? CultureInfo.CurrentUICulture;
            set => _deviceCultureInfo = value;
        }
    }
}
