namespace Veldabex.BizObjects.Model.Exchangers
{
    /// <summary>
    /// An exchange rule of a mandator: its name and the logic by which it exchanges credit points.
    /// </summary>
    public class ExchangerType
    {
        public enum ExchangeLogic
        {
            /// <summary>Credit points imported from the insurance trade's education register (GDV).</summary>
            GDVIMPORTPOINT
        }

        public ExchangerType(string name, ExchangeLogic logic)
        {
            Name = name;
            Logic = logic;
        }

        public string Name { get; }

        public ExchangeLogic Logic { get; }
    }
}
