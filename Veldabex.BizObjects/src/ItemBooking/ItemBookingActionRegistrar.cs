/*
 * Maps each booking registration onto a stored procedure call, and each direct assignment onto
 * BOUserItemAssignment. The request and status registrations share Register, which sends the same
 * eight parameters to the named procedure and turns its return code into a bool. A SqlException is
 * logged and reported as false instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using log4net;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// Writes booking requests and statuses through the stored procedures and the direct
    /// assignments through BOUserItemAssignment.
    /// </summary>
    public class ItemBookingActionRegistrar : IItemBookingActionRegistrar
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ItemBookingActionRegistrar));

        public bool RegisterUserItemRequest(IItemBookingContext bookingContext, BookingState state, int executingUserId)
        {
            // Both registrations send the same context fields; only the procedure name differs.
            return Register("sp_RegisterUserItemRequest", bookingContext, state, executingUserId);
        }

        public bool RegisterUserItemBookingStatus(IItemBookingContext bookingContext, BookingState state, int executingUserId)
        {
            return Register("sp_RegisterUserItemBookingStatus", bookingContext, state, executingUserId);
        }

        public bool RegisterDirectAssignment(IItemBookingContext bookingContext)
        {
            return BOUserItemAssignment.CreateDirectAssignment(bookingContext.UserId, bookingContext.ItemId);
        }

        public bool UnregisterDirectAssignment(int userId, Guid itemId)
        {
            return BOUserItemAssignment.DeleteDirectAssignment(userId, itemId);
        }

        private static bool Register(string procedureName, IItemBookingContext bookingContext, BookingState state, int executingUserId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", bookingContext.UserId));
            parameters.Add(new SqlParameter("@item_id", bookingContext.ItemId));
            parameters.Add(new SqlParameter("@mandator_id", bookingContext.MandatorId));
            // The state is sent as its integer value, so BookingState.Request goes in as 1.
            parameters.Add(new SqlParameter("@bookingState", (int)state));
            parameters.Add(new SqlParameter("@actionBy_user_id", executingUserId));
            // A null reason, null expectations or a null alternate manager is sent as DBNull, so
            // the parameter still carries a database null instead of having no value.
            parameters.Add(new SqlParameter("@reason", (object)bookingContext.Reason ?? DBNull.Value));
            parameters.Add(new SqlParameter("@expectations", (object)bookingContext.Expectations ?? DBNull.Value));
            parameters.Add(new SqlParameter("@alternateManager_id", (object)bookingContext.AlternateManagerId ?? DBNull.Value));

            DbAccess db = new DbAccess();
            try
            {
                // Any return code other than Success counts as failure, and no exception is raised
                // for it.
                return db.Execute(procedureName, parameters) == (int)DbAccess.ReturnCode.Success;
            }
            catch (SqlException e)
            {
                // Only SqlException lands here; any other exception passes through to the caller
                // after the connection is closed.
                log.Error($"{procedureName} failed for user {bookingContext.UserId} and item {bookingContext.ItemId}", e);
                return false;
            }
            finally
            {
                // Runs on every path, so the connection is closed after success, a failing return
                // code or a caught error.
                db.CloseConnection();
            }
        }
    }
}
