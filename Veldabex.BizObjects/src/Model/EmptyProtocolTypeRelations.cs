namespace Veldabex.BizObjects.Model
{
    /// <summary>
    /// Which parts of the training agenda are still empty where a protocol type requires them.
    /// </summary>
    public class EmptyProtocolTypeRelations
    {
        public bool HasEmptyMethod { get; set; }

        public bool HasEmptyMedia { get; set; }

        public bool HasEmptyTarget { get; set; }
    }
}
