using System;
using System.Runtime.InteropServices;

namespace Veldabex.Core
{
    /// <summary>runs an action depending on the outcome of a Result and hands the result on</summary>
    [ComVisible(true)]
    public static class ResultExtensions
    {
        public static Result<T> OnSuccess<T>(this Result<T> result, Action<T> action)
        {
            if (result.Success)
            {
                action(result.Value);
            }
            return result;
        }

        public static TResult OnFailure<TResult>(this TResult result, Action action) where TResult : Result
        {
            if (result.Failure)
            {
                action();
            }
            return result;
        }
    }
}
