/*
 * Carries the outcome of an operation as a flag plus an error text, with a generic subclass that
 * also carries a value; callers build instances only through the static Ok and Fail factories.
 */
using System.Runtime.InteropServices;

namespace Veldabex.Core
{
    /// <summary>outcome of an operation: Success, or Failure with its Error</summary>
    [ComVisible(true)]
    public class Result
    {
        public bool Success { get; }
        public bool Failure => !Success;
        public string Error { get; }

        protected Result(bool success, string error)
        {
            Success = success;
            Error = error;
        }

        public static Result Ok() => new Result(true, null);

        public static Result<T> Ok<T>(T value) => new Result<T>(value, true, null);

        /// <summary>
        /// Formats only when arguments are passed, so a plain message that contains braces stays as
        /// it is; Fail("Item {0} missing", 5) gives "Item 5 missing".
        /// </summary>
        public static Result Fail(string error, params object[] args) => new Result(false, args.Length == 0 ? error : string.Format(error, args));

        public static Result<T> Fail<T>(string error, params object[] args) => new Result<T>(default(T), false, args.Length == 0 ? error : string.Format(error, args));
    }

    [ComVisible(true)]
    public class Result<T> : Result
    {
        public T Value { get; }

        protected internal Result(T value, bool success, string error)
            : base(success, error)
        {
            Value = value;
        }
    }
}
