// Stand-in for the client program's certificate provider: takes the CA from the secure storage or
// from the controller stand-in, and holds the VPN certificate that the controller stand-in issues.
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Stubs;

public class CertificateProviderStub : ICertificateProvider
{
    public string CaCertificate { get; private set; }

    /// <summary>
    /// The VPN certificate as PEM, null until the controller issues one.
    /// </summary>
    public string VpnCertificate { get; set; }

    public string RetrieveCaCertificate(ControllerUrl controllerUrl, IControllerApi controllerApi, ISecureStorage secureStorage, bool requireCaInStorage)
    {
        string stored = secureStorage.Read(controllerUrl.Url.Host);
        if (stored != null)
        {
            CaCertificate = stored;
            return null;
        }
        if (requireCaInStorage)
        {
            throw new CertificateInvalidException($"No CA certificate is stored for '{controllerUrl.Url.Host}'.", false);
        }
        CaCertificate = ((ControllerApiStub)controllerApi).PresentedCaCertificate;
        return CaCertificate;
    }

    public void CleanLoginTokens() => VpnCertificate = null;
}
