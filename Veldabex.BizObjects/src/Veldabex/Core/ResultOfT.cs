namespace Veldabex.Core
{
    /// <summary>
    /// A <see cref="Result"/> carrying a value; a failure may carry one too.
    /// </summary>
    public class Result<T> : Result
    {
        protected internal Result(T value, bool success, string error, string warning)
            : base(success, error, warning)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
