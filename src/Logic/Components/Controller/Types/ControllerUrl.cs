using System;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// The URL of a controller.
    /// </summary>
    public class ControllerUrl(Uri url)
    {
        public Uri Url { get; } = url;

        public override string ToString() => Url.ToString();
    }
}
