/*
 * Fills the training-material tab rows for a learner from the annotations returned for an item,
 * keeping only annotations of the requested type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Veldabex.BizObjects;
using Veldabex.Web.UI.ViewModel.Tabs;
using WELRODOR.Utils;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ViewModelManager
{
	public static class LoadTrainingMaterialsProperties
	{
		#region Columns

		internal static class Columns
		{
			public const string Title = "Title";
			public const string FileId = "File_Id";
			public const string AnnotationTypeId = "AnnotationType_id";
		}

		#endregion

		public static void Load(Mandator mandator, Guid id, BOAnnotations.AnnotationType type, int user_id, List<TrainingMaterialsTab.Properties> props)
		{
			// Rows with a null annotation type are dropped before the typed Field read. Each kept
			// row adds one entry, with Title and FileId set only when present, and entries are
			// appended to the caller's list without clearing it.
			foreach (DataRow row in BOAnnotations.GetTrainingAnnotationsForLearner(mandator, id, user_id).AsEnumerable().Where((r => r[Columns.AnnotationTypeId] != DBNull.Value && r.Field<BOAnnotations.AnnotationType>(Columns.AnnotationTypeId) == type)))
			{
                TrainingMaterialsTab.Properties info = new TrainingMaterialsTab.Properties();
                if (row[Columns.Title] != DBNull.Value) info.Title.SetValue(row[Columns.Title].ToString());
				if (row[Columns.FileId] != DBNull.Value) info.FileId.SetValue(row[Columns.FileId].ToString());
                props.Add(info);
			}
		}
	}
}
