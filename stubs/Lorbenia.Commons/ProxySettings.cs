// Stand-in for Lorbenia.Commons.Configuration.ProxySettings. A PAC script can't be run by this
// stand-in, so Wpad uses the system's proxy, as Autodetect does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Lorbenia.Commons.Localization;

namespace Lorbenia.Commons.Configuration
{
    public class ProxySettings
    {
        public enum ProxyTypes
        {
            Autodetect,
            Direct,
            Manual,
            Wpad
        }

        public ProxyTypes ProxyType { get; set; }

        public string Server { get; set; }

        public int Port { get; set; }

        public List<string> Bypass { get; set; }

        public string PacUrl { get; set; }

        /// <summary>
        /// Direct: no proxy; Manual: Server:Port, bypassed for the hosts in Bypass ('*' matches
        /// any text); Autodetect and Wpad: the system's proxy.
        /// </summary>
        public IWebProxy GetWebProxyInstance(string url)
        {
            IWebProxy webProxy;
            switch (ProxyType)
            {
                case ProxyTypes.Direct:
                    return new WebProxy();
                case ProxyTypes.Manual:
                    UriBuilder address = new UriBuilder(Server.Contains("://") ? Server : "http://" + Server);
                    if (Port > 0)
                        address.Port = Port;
                    string[] bypass = (Bypass ?? new List<string>()).Select(host => Regex.Escape(host).Replace(@"\*", ".*")).ToArray();
                    webProxy = new WebProxy(address.Uri, false, bypass);
                    break;
                default:
                    webProxy = WebRequest.GetSystemWebProxy();
                    break;
            }
            webProxy.Credentials = new RequestedCredentials(webProxy.GetProxy(new Uri(url)));
            return webProxy;
        }

        /// <summary>
        /// Asks NetworkSettings.RequestCredentials each time the proxy server demands credentials.
        /// </summary>
        private class RequestedCredentials : ICredentials
        {
            private readonly Uri proxyAddress;

            public RequestedCredentials(Uri proxyAddress)
            {
                this.proxyAddress = proxyAddress;
            }

            public NetworkCredential GetCredential(Uri uri, string authType)
            {
                string userName, password, domain;
                if (NetworkSettings.RequestCredentials != null
                    && NetworkSettings.RequestCredentials(LanguageReader.ProxyCredentialsMessage(proxyAddress.Authority), out userName, out password, out domain))
                    return new NetworkCredential(userName, password, domain);
                return null;
            }
        }
    }
}
