namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// What a booking or training action reports when it has run.
    /// </summary>
    public class ItemBookingActionResult
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
