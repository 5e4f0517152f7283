using System.Globalization;

namespace PriviLia.Services
{
    /// <summary>
    /// Services for setting/getting app Language
    /// </summary>
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();

        void SetLocale(CultureInfo ci);
    }
}
