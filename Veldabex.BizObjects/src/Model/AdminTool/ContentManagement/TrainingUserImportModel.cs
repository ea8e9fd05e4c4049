/*
 * Gathers user records for a training import in one serializable list; UserImport declares no
 * members beyond those it inherits from UserRecord.
 */
using System;
using System.Collections.Generic;
using WELRODOR.Utils;
using Veldabex.BizObjects.DataAccess;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class TrainingUserImportModel
    {
        /// <summary>
        /// The constructor starts this list empty, not null, and the private setter means callers
        /// add to this list rather than replace it.
        /// </summary>
        public List<UserImport> Users { get; private set; }

        public TrainingUserImportModel()
        {
            Users = new List<UserImport>();
        }

    }

    [Serializable]
    public class UserImport : UserRecord
    {
        public UserImport()
            : base()
        {

        }
    }
}
