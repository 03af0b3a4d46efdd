using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Controller
{
    public static class AsyncEvent
    {
        /// <summary>
        /// Awaits each handler of the event in turn; true when any of them returned true, false
        /// when none did or none is attached.
        /// </summary>
        public static async Task<bool> InvokeAsync(Func<Task<bool>> handlers)
        {
            bool any = false;
            foreach (Func<Task<bool>> handler in handlers?.GetInvocationList() ?? [])
            {
                any |= await handler().ConfigureAwait(false);
            }
            return any;
        }
    }
}
