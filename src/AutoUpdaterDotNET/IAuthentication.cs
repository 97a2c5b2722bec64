/*
 * Contracts for applying authentication to a web client passed by reference.
 */
namespace AutoUpdaterDotNET
{
    internal interface IAuthentication
    {
        void Apply(ref MyWebClient webClient);
    }

    internal interface IAuthenticationX
    {
        void Apply(ref MyWebClientX webClient);
    }
}
