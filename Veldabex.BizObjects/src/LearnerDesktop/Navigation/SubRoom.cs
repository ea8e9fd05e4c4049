namespace Veldabex.BizObjects.LearnerDesktop.Navigation
{
    /// <summary>
    /// A sub-room of the learner desktop and whether it opens in a lightbox.
    /// </summary>
    public class SubRoom
    {
        public string Name { get; set; }

        public bool IsLightbox { get; set; }
    }
}
