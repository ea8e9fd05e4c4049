/*
 * Adds to the partial BOTraining class a nested enum of three attendance filter choices with fixed
 * integer codes.
 */
using System.Linq.Expressions;
using WELRODOR.Utils;
using System.Web.UI;
using System.ComponentModel.DataAnnotations;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Linker;
using Veldabex.Web.ViewModel.ListEntries;
using Veldabex.Core;
using Veldabex.Core.Enums;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
        public enum AttendanceFilterValues
        {
            /// <summary>
            /// Being zero, All is the value any unassigned field of this enum type holds by
            /// default.
            /// </summary>
            All = 0,
            Presence = 1,
            Online = 2
        }


    }
}
