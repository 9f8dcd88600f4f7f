using System.Globalization;
using Shared.Debug;

namespace Shared.Client.Resources
{
    public static class I18NHelper
    {
        /// <summary>
        /// Makes the UI's locale (for example "de_DE" or "de-DE") the language of this process. An
        /// unknown locale leaves the language as it is.
        /// </summary>
        public static void SetLanguageFromLocale(string locale)
        {
            try
            {
                CultureInfo culture = CultureInfo.GetCultureInfo(locale.Replace('_', '-'), predefinedOnly: true);
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                CultureInfo.CurrentUICulture = culture;
            }
            catch (Exception e) when (e is CultureNotFoundException or ArgumentNullException)
            {
                Log.Warn($"Unknown locale '{locale}'.");
            }
        }
    }
}
