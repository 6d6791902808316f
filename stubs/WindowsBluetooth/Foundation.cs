// Stand-in for the Windows Runtime foundation types (Windows.Foundation) and the awaiting
// extensions of the .NET projection, for machines without the Windows Runtime.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// An asynchronous operation that yields a result.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Operation { get; }
    }

    /// <summary>
    /// An event handler that receives its sender as a typed argument.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public AsyncOperation(Task<TResult> operation)
        {
            Operation = operation;
        }

        public Task<TResult> Operation { get; }

        public static IAsyncOperation<TResult> FromResult(TResult result)
        {
            return new AsyncOperation<TResult>(Task.FromResult(result));
        }
    }
}

namespace System
{
    /// <summary>
    /// Lets callers await an asynchronous operation or turn it into a task.
    /// </summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.Operation;
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.Operation.GetAwaiter();
        }
    }
}
