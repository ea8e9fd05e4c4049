namespace WELRODOR.Utils.DateFormatting
{
    /// <summary>
    /// How one date is written: a custom date format and a time format; a null or empty time
    /// format leaves the time out.
    /// </summary>
    public class SingleDateFormatOptions
    {
        public string DateFormat { get; set; } = "dd.MM.yyyy";

        public string TimeFormat { get; set; } = "HH:mm";
    }
}
