// Stand-in for the Keycloak sign-in client's message handler. Sign-in is not rebuilt here:
// each request passes on unchanged.
namespace Clients.Keycloak.DelegatingHandlers;

public class KeycloakAuthMessageHandler : DelegatingHandler
{
    public KeycloakAuthMessageHandler()
        : base(new HttpClientHandler())
    {
    }

    public KeycloakAuthMessageHandler(HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
    }
}
