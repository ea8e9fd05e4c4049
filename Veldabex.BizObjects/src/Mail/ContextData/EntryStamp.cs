using System;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// When a posting was made: the time the stamp is taken.
    /// </summary>
    public class EntryStamp
    {
        public DateTime Created { get; } = DateTime.Now;
    }
}
