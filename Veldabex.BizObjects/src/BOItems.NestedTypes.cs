using System;
using System.Data.SqlClient;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.Model;
using Veldabex.Web.Model.AdminTool;
using Veldabex.Web.ViewModel;
using Veldabex.Web.ViewModel.ListEntries;

namespace Veldabex.BizObjects
{
	/// <summary>
	/// This class implements the service function for getting information about wbt and seminar items
	/// </summary>
	public sealed partial class BOItems : IItemData
	{
		/// <summary>
		/// This struct holds information about a module item specified by:
		/// -> the idmodule
		/// -> the item id
		/// -> name
		/// -> type - wbt or seminar
		/// </summary>
		[Serializable]
		public struct ModuleItem
		{
			/// <summary>
			/// ModuleItem is a struct, so it is copied by value: changing a field on a copy taken
			/// from a list or array leaves the stored element unchanged.
			/// </summary>
			public Guid module_id;
			public string moduleName;
			public ItemType type;

			public bool hidden;
			public bool manualStart;
			/// <summary>
			/// Both availability bounds are nullable, so any code reading them must handle a
			/// missing start or end.
			/// </summary>
			public DateTime? availableFrom;
			public DateTime? availableTo;

			public bool showInAppointments;
			public int sortOrder;
			public Guid item_id;
		}
		/// <summary>
		/// This enumeration specifies the sort criteria for a request for a list of items - see Select
		/// </summary>
		[Serializable]
		public enum SortSpec
		{
			/// <summary>
			/// Members take their implicit values in declaration order, each Asc on an even number
			/// followed by its Desc on the next odd one, e.g. SortOrder_Asc = 10 and SortOrder_Desc
			/// = 11. Inserting or reordering members shifts every later value.
			/// </summary>
			Hidden_Asc,
			Hidden_Desc,
			ManualStart_Asc,
			ManualStart_Desc,
			AvailableFrom_Asc,
			AvailableFrom_Desc,
			AvailableTo_Asc,
			AvailableTo_Desc,
			ShowInAppointments_Asc,
			ShowInAppointments_Desc,
			SortOrder_Asc,
			SortOrder_Desc,
			ItemType_Asc,
			ItemType_Desc,
			ItemName_Asc,
			ItemName_Desc
		}

		/// <summary>
		/// Specifies whether a score is defined (as total score) or must be calculated (sum of different items' scores)
		/// </summary>
		public enum ScoringMode
		{
			/// <summary>
			/// Definition is missing, no score can be calculated
			/// </summary>
			NoScore = 0,
			/// <summary>
			/// Score is specified as total score
			/// </summary>
			UseAvailableScore = 1,
			/// <summary>
			/// Score has to be sum of different items
			/// </summary>
			UseSumOfItems = 2
		}
	}
}
