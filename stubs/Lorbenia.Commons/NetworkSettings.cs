// Stand-in for Lorbenia.Commons.Configuration.NetworkSettings: the saved proxy settings, kept as
// XML in %LOCALAPPDATA%\Lorbenia\Commons\ProxySettings.xml, and the callback that asks the user
// for the proxy server's credentials.
using System;
using System.IO;
using System.Xml.Serialization;

namespace Lorbenia.Commons.Configuration
{
    public static class NetworkSettings
    {
        public delegate bool RequestCredentialsDelegate(string message, out string userName, out string password, out string domain);

        /// <summary>
        /// Asked by the proxies that ProxySettings.GetWebProxyInstance returns when the proxy
        /// server demands credentials.
        /// </summary>
        public static RequestCredentialsDelegate RequestCredentials;

        private static ProxySettings proxy;
        private static bool loaded;

        /// <summary>
        /// The saved settings, read on first use; null when none were saved.
        /// </summary>
        public static ProxySettings Proxy
        {
            get
            {
                if (!loaded)
                {
                    proxy = load();
                    loaded = true;
                }
                return proxy;
            }
            set
            {
                proxy = value;
                loaded = true;
            }
        }

        public static void SaveProxy()
        {
            string path = getSettingsPath();
            if (Proxy == null)
            {
                File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
                new XmlSerializer(typeof(ProxySettings)).Serialize(stream, Proxy);
        }

        private static ProxySettings load()
        {
            string path = getSettingsPath();
            if (!File.Exists(path))
                return null;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                    return (ProxySettings)new XmlSerializer(typeof(ProxySettings)).Deserialize(stream);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static string getSettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorbenia", "Commons", "ProxySettings.xml");
        }
    }
}
