namespace Shared.Client.App.Interfaces;

/// <summary>
/// Tools of the platform that the client runs on.
/// </summary>
public interface IPlatformTools
{
    bool ShouldIBeRunning { get; }
    bool Pause { set; }
    void ClearCookies();
}
