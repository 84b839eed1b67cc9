using System.Globalization;
using System.Threading;
using TubeResources;

namespace TubeBase
{
    /// <summary>The languages of the user interface.</summary>
    public enum nqLanguage
    {
        English,
        German,
        French,
        Italian,
        Spanish,
        Chinese,
        Japanese,
        Dutch,
    }

    /// <summary>Whether and where the program serves its data to other programs (/Server option).</summary>
    public enum nqServerMode
    {
        None,
        Local,
        Network,
    }

    public static class nqLanguageExtensions
    {
        private static readonly string[] cultureNames = { "en-US", "de-DE", "fr-FR", "it-IT", "es-ES", "zh-CN", "ja-JP", "nl-NL" };

        public static CultureInfo ToCulture(this nqLanguage aLanguage)
        {
            return CultureInfo.GetCultureInfo(cultureNames[(int)aLanguage]);
        }

        /// <summary>
        /// Shows the thread's windows and the program's texts in the language; number and date
        /// formats stay those of the machine.
        /// </summary>
        public static void SetThreadLanguage(this Thread aThread, nqLanguage aLanguage)
        {
            aThread.CurrentUICulture = aLanguage.ToCulture();
            UserMessages.Culture = aThread.CurrentUICulture;
        }
    }
}
