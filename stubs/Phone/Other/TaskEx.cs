// Stand-in for TaskEx of the Async CTP (AsyncCtpLibrary_Phone): runs work on the thread pool.
namespace System.Threading.Tasks
{
    public static class TaskEx
    {
        public static Task Run(Action action)
        {
            return Task.Run(action);
        }

        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Task.Run(function);
        }
    }
}
