using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    class BOFavorites
    {
        public static List<Favorite> LoadUserFavorites(AppUser user, VisitedRoom.Type favoriteTypes, int records = 3)
        {
            List<Favorite> userFavorites = null;
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@user_id", user.UserId));
            param.Add(new SqlParameter("@records", records));
            param.Add(new SqlParameter("@generatedType", favoriteTypes.GetHashCode()));
            DbAccess objDB = new DbAccess();
            try
            {
                DataSet objData = null;
                objDB.GetDataSetRows(out objData, "sp_GetUserFavorites", param);

                if (objData != null && objData.Tables.Count > 0 && objData.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow row in objData.Tables[0].Rows)
                    {
                        Favorite favorite = new Favorite(user);
                        if (favorite.LoadDataFromDatabase(row))
                        {
                            if (userFavorites == null)
                            {
                                userFavorites = new List<Favorite>();
                            }
                            userFavorites.Add(favorite);
                        }
                    }
                }
            }
            finally
            {
                objDB.CloseConnection();
            }
            return userFavorites;
        }
    }

    public class Favorites
    {
        private List<Favorite> _favorites;
        public Favorite this[String roomId]
        {
            get
            {
                if (_favorites != null)
                {
                    return _favorites.SingleOrDefault(p => p.Room.ToLower().Equals(roomId.ToLower()));
                }
                return null;
            }
        }
        public Favorites(AppUser user)
        {
            _favorites = BOFavorites.LoadUserFavorites(user, VisitedRoom.Type.manual);
            if (_favorites != null)
            {
                foreach (Favorite favorite in _favorites)
                {
                    favorite.PropertyChanged += FavoritesChanged;
                }
            }
            else
            {
                _favorites = new List<Favorite>();
            }
        }
        bool FavoritesChanged(VisitedRoom item, VisitedRoom.Action action)
        {
            bool returnValue = false;
            switch (action)
            {
                case VisitedRoom.Action.Add:
                    if (this[item.Room] == null)
                    {
                        _favorites.Add(item as Favorite);
                    }
                    returnValue = this[item.Room] != null;
                    break;
                case VisitedRoom.Action.Remove:
                    _favorites.Remove(item as Favorite);
                    returnValue = this[item.Room] == null;
                    break;
            }
            return returnValue;
        }

        public bool ToggleFavorite(AppUser user, AdminControl control, out VisitedRoom.Action action)
        {
            bool result = false;
            action = VisitedRoom.Action.Add;
            if (this[control.Name] != null)
            {
                action = VisitedRoom.Action.Remove;
                result = this[control.Name].Delete();
            }
            else
            {
                result = this.CreateFavorite(user, control).SaveDataToDatabase();
            }
            return result;
        }
        private Favorite CreateFavorite(AppUser user, AdminControl control)
        {
            Favorite favorite = new Favorite(user, control);
            favorite.PropertyChanged += FavoritesChanged;
            return favorite;
        }
    }

    public class VisitedRoom
    {
        public enum Action
        {
            Add,Remove
        }

        public enum Type
        {
            manual,automatic
        }

        public delegate Boolean NotifyEnumeration(VisitedRoom item, Action action);
        public event NotifyEnumeration PropertyChanged;

        private Nullable<Guid> _id;
        private int _userId;
        private String _roomId;
        internal VisitedRoom(AppUser user) : this(user, null)
        {
        }
        protected Type _visitationMode = Type.automatic;
        public VisitedRoom(AppUser user, AdminControl control) 
        {
            _userId = user.UserId;
            if (control != null)
            {
                _roomId = control.Name;
            }
        }

        public String Room
        {
            get
            {
                return _roomId;
            }
        }
        public Type Mode
        {
            get
            {
                return _visitationMode;
            }
            set
            {
                _visitationMode = value;
            }
        }

        public Boolean SaveDataToDatabase()
        {
            Boolean result = false;
            List<SqlParameter> param = new List<SqlParameter>();
            SqlParameter outputParam = new SqlParameter("@id", SqlDbType.UniqueIdentifier);
            outputParam.Direction = ParameterDirection.InputOutput;
            if (_id.HasValue) outputParam.Value = (Guid)_id.Value;
            param.Add(outputParam);
            param.Add(new SqlParameter("@roomId", _roomId));
            param.Add(new SqlParameter("@generated", _visitationMode.GetHashCode()));
            param.Add(new SqlParameter("@user_id", _userId));

            DbAccess objDB = new DbAccess();
            try
            {
                DataSet objData = null;
                objDB.GetDataSetRows(out objData, "sp_SaveUserFavorites", param);
                if (!_id.HasValue)
                {
                    // new entry, so the database have to generate an id
                    _id = (Guid)outputParam.Value;
                    if (PropertyChanged != null && _id.HasValue && _id.Value != Guid.Empty)
                        result = PropertyChanged.Invoke(this, Action.Add);
                }
            }
            finally
            {
                objDB.CloseConnection();
            }
            return result;
        }
        internal Boolean LoadDataFromDatabase(DataRow row)
        {
            Boolean result = false;
            if (row != null)
            {
                if (row["id"] != System.DBNull.Value)
                {
                    _id = new Guid(row["id"].ToString());
                }
                if (row["user_id"] != System.DBNull.Value)
                {
                    _userId = int.Parse(row["user_id"].ToString());
                }
                if (row["roomId"] != System.DBNull.Value)
                {
                    _roomId = row["roomId"].ToString();
                }
                result = true;
            }
            return result;
        }

        public Boolean Delete()
        {
            bool result = false;
            if (_id.HasValue)
            {
                List<SqlParameter> param = new List<SqlParameter>();
                param.Add(new SqlParameter("@id", _id.Value));
                param.Add(new SqlParameter("@user_id", _userId));
                DbAccess objDB = new DbAccess();
                try
                {
                    DataSet objData = null;
                    objDB.GetDataSetRows(out objData, "sp_DeleteUserFavorite", param);
                    if (PropertyChanged != null && _id.HasValue && _id.Value != Guid.Empty)
                        result = PropertyChanged.Invoke(this, Action.Remove);
                }
                finally
                {
                    objDB.CloseConnection();
                }
            }
            return result;
        }
    }

    public class Favorite : VisitedRoom
    {
        internal Favorite(AppUser user) : this(user, null)
        {
        }
        internal Favorite(AppUser user, AdminControl control)
            : base(user, control)
        {
            _visitationMode = Type.manual;
        }
    }
}
