namespace Veldabex.BizObjects.Tas
{
    public partial class PrintExerciseBookletRendering
    {
        /// <summary>
        /// Set where the booklet is the first report of a print and holds every task of the session.
        /// </summary>
        public bool FirstReport;
    }
}
