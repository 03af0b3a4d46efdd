/*
 * A do-nothing IPlatformTools that always reports it should run, ignores pause and clears no
 * cookies.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Interfaces;

public class NullPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => true;
    public bool Pause
    {
        set { }
    }

    public virtual void ClearCookies()
    {
    }
}
