namespace WELRODOR.Utils
{
    /// <summary>
    /// Progress report of a long running operation: <paramref name="percent"/> done (0..100), an
    /// optional message (a leading ':' marks a resource key), and on the last report
    /// (<paramref name="finished"/>) the operation's result, or the exception that ended it.
    /// </summary>
    public delegate void LongTermOperationFeedbackDelegate(object sender, bool finished, int percent, string message, object result);
}
