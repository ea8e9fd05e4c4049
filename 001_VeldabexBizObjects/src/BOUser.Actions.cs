using System;
using System.Data;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    public partial class BOUser
    {
        /// <summary>
        /// The user's logon as the action log names users ("mandator\login"), of the given mandator
        /// or, where none is given, the user's own; empty where there is no such user.
        /// </summary>
        public static string GetUserName(int user_id, Guid mandator_id)
        {
            DataRow user = SelectByID(user_id);
            if (user == null)
                return string.Empty;
            Guid mandatorId = mandator_id != Guid.Empty ? mandator_id : CommonHelper.GetGuid(user["mandator_id"]);
            return BOMandator.MandantName(mandatorId) + "\\" + user["descUserCn"];
        }
    }
}
