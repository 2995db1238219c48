using System.Globalization;
using SolriRio.Common.Localize;

namespace ServiceLibrary.Implementation.Tasks
{
    /// <summary>
    /// Makes the client's language the service's: for every thread from now on, and for the strings
    /// the service sends to the logon screen and the desktop.
    /// </summary>
    internal sealed class SetProcessCultureProc
    {
        public void Run(CultureInfo culture)
        {
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            TranslationSource.Instance.CurrentCulture = culture;
        }
    }
}
