namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
        /// <summary>
        /// How a user takes part in a hybrid training, as stored in the training status's
        /// hybridParticipation column (NULL for trainings that are not hybrid, 1 on site).
        /// </summary>
        public enum HybridParticipation
        {
            Online = 2
        }
    }
}
