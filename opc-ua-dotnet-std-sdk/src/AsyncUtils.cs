using System;
using System.Threading.Tasks;

namespace opc_ua_dotnet_std_sdk
{
    /// <summary>
    /// Runs an asynchronous SDK call to completion from synchronous code.
    /// </summary>
    public static class AsyncUtils
    {
        /// <summary>
        /// Rethrows the task's own exception, not an AggregateException, so callers can catch ServiceResultException.
        /// </summary>
        public static void RunSync(Func<Task> func)
        {
            Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
