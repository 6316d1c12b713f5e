using System;
using System.Threading;

namespace MelvoNor.MTL.Utils.Async
{
    public static class AsyncExtensions
    {
        /// <summary>
        /// Runs the action on a new background thread.
        /// </summary>
        public static void DoAsync(this Action action)
        {
            new Thread(() => action()) { IsBackground = true }.Start();
        }

        public static void DoAsync<T>(this Action<T> action, T parameter)
        {
            new Thread(() => action(parameter)) { IsBackground = true }.Start();
        }
    }
}
