using System;

namespace Veldabex.Core
{
    /// <summary>
    /// Chains steps on a <see cref="Result"/>: the success steps run only after a success, the
    /// failure steps only after a failure; each returns the result it was given.
    /// </summary>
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

        public static Result OnSuccess(this Result result, Action action)
        {
            if (result.Success)
            {
                action();
            }
            return result;
        }

        public static Result OnFailure(this Result result, Action action)
        {
            if (result.Failure)
            {
                action();
            }
            return result;
        }

        public static Result OnFailure(this Result result, Action<Result> action)
        {
            if (result.Failure)
            {
                action(result);
            }
            return result;
        }
    }
}
