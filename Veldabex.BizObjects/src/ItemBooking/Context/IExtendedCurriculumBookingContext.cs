using System;

namespace Veldabex.BizObjects.ItemBooking.Context
{
    /// <summary>
    /// The booking of a user on an extended curriculum, whose courses are booked together.
    /// </summary>
    public interface IExtendedCurriculumBookingContext : IItemBookingContext
    {
        /// <summary>The date the curriculum booking (re)starts from; null when none was given.</summary>
        DateTime? BookingDate { get; }
    }
}
