using System.Net;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// The client that fetches the appcast; an IAuthentication may apply itself to it.
    /// </summary>
    internal class MyWebClient : WebClient
    {
    }
}
