using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.Permissions
{
	[Serializable]
	public class Permissions
    {
        public class UserInfo
        {
            public UserInfo(int userId, string name)
            {
                UserId = userId;
                Name   = name;
            }

            public int    UserId;
            public string Name;
        }

        /// <summary>
        /// Sets the Object-ID of the objects permissions are managed for. This is used for test objects, because the 
        /// Permissions base class is used for questions (where the id is not known when the objects is created) and for
        /// tests (where the id is known).
        /// </summary>
        public Guid ObjectId { set => _objectId = value; }

        /// <summary>
        /// Stays Guid.Empty until a constructor or ObjectId sets it. SavePermissions refuses to run
        /// while it is empty.
        /// </summary>
        protected Guid _objectId = Guid.Empty;

        // this is the underlying data structure
        private readonly Dictionary<int, Guid> _currentUserPermissionSetAt    = new Dictionary<int, Guid>(); // Stores in which object the permisison on a certain user is set
        /// <summary>
        /// Only entries loaded from the own object record AllowedAtChildren. Ancestor entries never
        /// set it, because LoadPermissions is called with checkDown false for them.
        /// </summary>
        private readonly Dictionary<int, bool> _currentUserPermissions        = new Dictionary<int, bool>(); // State of current permissions in memory (not in db)
        private readonly Dictionary<int, bool> _currentUserPermittedAtChildren = new Dictionary<int, bool>(); // This perm hold if this user is to given permission at all childrens
        private readonly Dictionary<int, bool> _newUserPermissions            = new Dictionary<int, bool>(); // State of new permissions in memory (not in db)

        //------------------------------------------------------------------
        // constructors
        public Permissions(DataLayer dl, Question q)
        {
            _objectId = q.Id;

            LoadPermissions(dl, _objectId, true);

            // hierarchy of Questions, load permissions up to root
            if (dl is DataLayerDb db)
            {
                // start at the parent category
                QuestionCategory cat = db.GetQuestionParentCategory(q.Id);

                // Walks from the question's parent category up to the root and loads each level.
                // An already loaded Parent is used when present, otherwise the parent is fetched
                // by id. The walk ends once no further category is returned.
                while (cat != null)
                {
                    LoadPermissions(dl, cat.Id, false);

                    if (cat.Parent != null)
                    {
                        cat = cat.Parent;
                    }
                    else
                    {
                        cat = dl.GetQuestionCategory(cat.ParentId, new SerializeOptions(false, 0));
                    }
                }
            }
        }

        public Permissions(DataLayer dl, Test t)
        {
            _objectId = t.Id.Value;

            LoadPermissions(dl, _objectId, true);
        }

        protected Permissions(DataLayer dl, Guid objectId)
        {
            _objectId = objectId;

            LoadPermissions(dl, objectId, true);
        }

        //------------------------------------------------------------------
        // accessors
        public virtual bool IsUserPermitted(int userId, Guid mandatorId, bool checkUpToRoot, bool checkDown)
        {
            // This is the mandator default. It applies only when the user has neither a pending
            // change nor a loaded entry.
            bool permitted = BOMandator.GetMandator(mandatorId).AllQuestionManagementRightsByDefault;

            if (_newUserPermissions.ContainsKey(userId))
            {
                permitted = _newUserPermissions[userId];
            }
            else if (_currentUserPermissionSetAt.ContainsKey(userId))
            {
                // With checkUpToRoot false, only an entry set directly on this object counts. An
                // inherited entry then yields false rather than the default.
                if (checkUpToRoot)
                {
                    permitted = _currentUserPermissions[userId];
                }
                else
                {
                    permitted = (_currentUserPermissionSetAt[userId] == _objectId) ? _currentUserPermissions[userId] : false;
                }
            }

            // A denial is lifted if the user is marked as permitted somewhere below this object.
            if (checkDown && !permitted)
            {
                // check if the user has right at childrens anyway
                permitted = _currentUserPermittedAtChildren.ContainsKey(userId) ? _currentUserPermittedAtChildren[userId] : false;
            }

            return permitted;
        }

        public void SetUserPermission(int userId, Guid mandatorId, bool permitted)
        {
            // Compares against the effective inherited value, so setting a user to what they
            // already have leaves nothing pending. This avoids writing a redundant row.
            if (IsUserPermitted(userId, mandatorId, true, false) == permitted) return;

            _newUserPermissions[userId] = permitted;
        }

        public virtual List<UserInfo> GetPermittableUsers(AppUser currentUser, Guid mandatorId)
        {
            List<UserInfo> users = new List<UserInfo>();

            int recordCount = 0;

            DataTable dataTable = BOUser.GetUsers(mandatorId, currentUser, BOUser.SortSpec.CodeNameAsc, 1, int.MaxValue, "%", null, null,
                                                    null, ref recordCount, null);

            foreach (DataRow dataRow in dataTable.Rows)
            {
                int    idUser   = (int)dataRow["user_id"];
                string nameUser = $"{dataRow["lastName"]}, {dataRow["firstName"]} ({dataRow["loginName"]})";
                users.Add(new UserInfo(idUser, nameUser));
            }

            return users;
        }

        public void SavePermissions(DataLayer dl)
        {
            // Nothing pending means nothing is written, even when the object id is empty.
            if (_newUserPermissions.Count <= 0) return;

            if (_objectId == Guid.Empty)
            {
                throw new Exception("The Object-ID was not set!");
            }

            foreach (int userId in _newUserPermissions.Keys)
            {
                // Apply this permission to all child elements
                bool allowed = _newUserPermissions[userId];
                bool allowedAtChildren = _currentUserPermittedAtChildren.ContainsKey(userId) ? _currentUserPermittedAtChildren[userId] : false;

                dl.SavePermission(_objectId, userId, allowed, allowedAtChildren);

                // The hook runs after the row is written and before the in-memory state is
                // updated. Overrides therefore read the saved value through _newUserPermissions
                // and the database.
                OnAfterSavePermissions(dl, _objectId, userId);
                
                // After saving, the entry counts as set on this object itself, not inherited.
                _currentUserPermissions[userId]             = allowed;
                _currentUserPermissionSetAt[userId]         = _objectId;
                _currentUserPermittedAtChildren[userId]     = allowedAtChildren;
            }
        }

        //------------------------------------------------------------------
        // helpers
        protected void LoadPermissions(DataLayer dl, Guid objectId, bool checkDown)
        {
            // The first load for a user wins. Constructors load the object itself before its
            // ancestors, so the nearest setting takes precedence over settings higher up.
            foreach (DataLayer.PermissionInfo info in dl.GetPermissions(objectId)) 
            {
                if (!_currentUserPermissionSetAt.ContainsKey(info.UserId))
                {
                    _currentUserPermissions[info.UserId] = info.Allowed;
                    _currentUserPermissionSetAt[info.UserId] = objectId;
                    
                    if (checkDown)
                    {
                        _currentUserPermittedAtChildren[info.UserId] = info.AllowedAtChildren;
                    }
                }
            }
        }

        protected virtual void OnAfterSavePermissions(DataLayer dl, Guid objectId, int userId)
        {
            // nothing to do for generic objects (questions), needed for tests
        }

        public void ChangeObjectId(Guid newObjectId)
        {
            _objectId = newObjectId;
        }

    }
}
