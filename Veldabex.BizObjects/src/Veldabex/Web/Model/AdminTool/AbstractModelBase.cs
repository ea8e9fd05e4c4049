/*
 * Runs the load, change-tracking and save cycle for admin-tool models keyed by a nullable struct
 * id. InitPageData loads through the subclass's LoadDataFromDatabase, clears the change flag,
 * marks the model initialized and keeps a deep copy in _originalModel. Subclass setters call
 * TrackChange or ChangeDetected to raise the shared _hasChanged flag. Save writes only when that
 * flag is set, then clears _isInitialized so the next InitPageData reloads.
 */
using System;
using log4net;
using Veldabex.BizObjects;
using WELRODOR.Utils;

namespace Veldabex.Web.Model.AdminTool
{
    /// <summary>
    /// Represents the base abstract model, which finally should be used in the AdminTool.
    /// </summary>
    [Serializable]
    public abstract class AbstractModelBase<TIdentifier> where TIdentifier : struct
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(AbstractModelBase<TIdentifier>));

        protected bool _isInitialized;

        private bool _hasChanged;

        private TIdentifier? _id;

        #region AbstractModelBase

        protected abstract void LoadDataFromDatabase(AppUser currentUser);

        protected abstract void SaveDataToDatabase(AppUser currentUser);

        protected void ChangeDetected()
        {
            this._hasChanged = true;
        }

        public virtual void ResetChanges()
        {
            this._hasChanged = false;
        }

        protected AbstractModelBase<TIdentifier> _originalModel;

        #endregion

        #region Properties

        [NotViewEquatable]
        public virtual bool HasChanged
        {
            get { return this._hasChanged; }
        }

        [NotViewEquatable]
        public virtual TIdentifier? Id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        #endregion

        #region Methods

        public void InitPageData(AppUser currentUser)
        {
            InitPageData(currentUser, false);
        }

        /// <summary>
        /// Loads only on the first call or when force is true. The change flag is cleared before
        /// DeepCopy.Clone runs, so the snapshot holds the loaded values with HasChanged false.
        /// </summary>
        public void InitPageData(AppUser currentUser, bool force)
        {
            if (!this._isInitialized || force)
            {
                LoadDataFromDatabase(currentUser);
                ResetChanges();
                _isInitialized = true;

                this._originalModel = DeepCopy.Clone(this);
            }
        }


        public virtual void Save(AppUser currentUser)
        {
            if (this.HasChanged)
            {
                this.SaveDataToDatabase(currentUser);
                // _hasChanged is not cleared here. The next InitPageData reloads from the
                // database, and that reload resets it.
                this._isInitialized = false;
            }
        }

        protected T TrackChange<T>(T newValue, T oldValue) where T : IEquatable<T>
        {
            if (newValue == null && oldValue == null)
            {
                return newValue;
            }

            // A difference raises the flag but never lowers it. With oldValue 5, passing 6 and
            // then 5 leaves HasChanged true until ResetChanges.
            if (newValue == null || !newValue.Equals(oldValue))
            {
                this.ChangeDetected();
            }

            return newValue;
        }

        protected T TrackChange<T>(T newValue, T oldValue, ref bool localChangeFlag) where T : IEquatable<T>
        {
            if (newValue == null && oldValue == null)
            {
                return newValue;
            }

            if (newValue == null || !newValue.Equals(oldValue))
            {
                this.ChangeDetected();
                // The caller's flag is only ever set to true here, never reset.
                localChangeFlag = true;
            }

            return newValue;
        }

        #endregion
    }
}
