namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something that a login hands to the caller to show to the user.
/// </summary>
public interface IConsumable
{
    string Message { get; }
}
