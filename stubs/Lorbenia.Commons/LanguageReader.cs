// Stand-in for Lorbenia.Commons.Localization.LanguageReader: chooses the language of this
// library's own texts (the message of the proxy credentials prompt).
using System;
using System.Collections.Generic;

namespace Lorbenia.Commons.Localization
{
    public static class LanguageReader
    {
        public enum SupportedLanguages
        {
            SK,
            EN,
            DE
        }

        private static readonly Dictionary<SupportedLanguages, string> ProxyCredentialsMessages = new Dictionary<SupportedLanguages, string>
        {
            { SupportedLanguages.SK, "Proxy server {0} vyžaduje prihlásenie." },
            { SupportedLanguages.EN, "The proxy server {0} requires authentication." },
            { SupportedLanguages.DE, "Der Proxyserver {0} erfordert eine Anmeldung." }
        };

        private static SupportedLanguages currentLanguage = SupportedLanguages.EN;

        /// <summary>
        /// Case-insensitive match against the enum names; anything else gives EN and false.
        /// </summary>
        public static bool ParseLanguage(string language, out SupportedLanguages parsedLanguage)
        {
            foreach (SupportedLanguages lng in Enum.GetValues(typeof(SupportedLanguages)))
            {
                if (string.Equals(language?.Trim(), lng.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    parsedLanguage = lng;
                    return true;
                }
            }
            parsedLanguage = SupportedLanguages.EN;
            return false;
        }

        public static void SetLanguage(SupportedLanguages language)
        {
            currentLanguage = language;
        }

        internal static string ProxyCredentialsMessage(string proxy)
        {
            return string.Format(ProxyCredentialsMessages[currentLanguage], proxy);
        }
    }
}
