using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Provides the controller's CA certificate and holds the certificates obtained at login.
/// </summary>
public interface ICertificateProvider
{
    /// <summary>
    /// The CA certificate in use, as PEM.
    /// </summary>
    string CaCertificate { get; }

    /// <summary>
    /// The controller's CA as PEM when it is newly retrieved, null when the CA already stored for
    /// that host is used.
    /// </summary>
    string RetrieveCaCertificate(ControllerUrl controllerUrl, IControllerApi controllerApi, ISecureStorage secureStorage, bool requireCaInStorage);

    /// <summary>
    /// Drops the certificates obtained at login.
    /// </summary>
    void CleanLoginTokens();
}
