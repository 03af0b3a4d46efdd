using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What a login is given and what it hands back to the caller.
/// </summary>
public class LoginData
{
    public IdentityProvider IdentityProvider { get; set; }
    public ControllerUrl ControllerUrl { get; set; }

    /// <summary>
    /// What the login asks the caller to show to the user.
    /// </summary>
    public List<IConsumable> Consumables { get; } = new();

    /// <summary>
    /// The controller's keep-me-signed-in setting, null when it sends none.
    /// </summary>
    public bool? ForceKeepMeSignedIn { get; set; }

    public IOtpSeed OnBoardingOtpSeed { get; set; }
}

/// <summary>
/// Texts that the caller wants shown during the login.
/// </summary>
public class AuthenticationDisplayMessages
{
    /// <summary>
    /// Shown for wrong credentials.
    /// </summary>
    public string AuthenticationFailed { get; set; }
}
