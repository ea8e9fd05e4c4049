/*
 * Holds the data for a curriculum module booking: the item fields kept by ItemBookingContext, one
 * training action context per course, and an optional booking date. The curriculum booking action
 * reads TrainingContexts by casting its context to this class.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.ItemBooking.Context
{
    public class CurriculumBookingContext : ItemBookingContext, IExtendedCurriculumBookingContext
    {
        /// <summary>
        /// This field is public and settable. The booking action compares its count with the
        /// module's course tabs, so it must hold one context per course.
        /// </summary>
        public List<TrainingActionContext> TrainingContexts;
        private DateTime? _bookingDate;

        public CurriculumBookingContext(
                List<TrainingActionContext> trainingContexts,
                int userId,
                int mailLanguageId,
                Guid itemId,
                BookingState userBookingState,
                Guid mandatorId,
                int executingUserId,
                string executingUserLogon,
                string reason = "",
                int? alternateManagerId = null,
                DateTime? bookingDate = null)
                : base(userId, mailLanguageId, itemId, userBookingState, mandatorId, executingUserId, executingUserLogon, reason, alternateManagerId)
        {
            TrainingContexts = trainingContexts;
            // bookingDate defaults to null. Only a getter is exposed, so the value is fixed after
            // construction.
            _bookingDate = bookingDate;
        }

        public DateTime? BookingDate
        {
            get { return _bookingDate; }
        }
    }
}
