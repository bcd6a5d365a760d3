using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authorization
{
    /// <summary>
    /// Authorization of an item: global right, owner and rights of organisation units
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    public sealed class Authorization
    {
        /// <summary>
        /// False makes IsActionAuthorized deny everyone, the owner included. The private
        /// constructor leaves it false.
        /// </summary>
        private bool _hasValue;
        private Right _global = Right.write;
        private Dictionary<Guid, Right> _organisationUnitsPermissions = new Dictionary<Guid, Right>();

        /// <summary>
        /// Global right
        /// </summary>
        public Right Global
        {
            get { return _global; }
            set { _global = value; }
        }

        /// <summary>
        /// Rights per organisation unit. Setting null clears the rights.
        /// </summary>
        public Dictionary<Guid, Right> OrganisationUnitsPermissions
        {
            get { return _organisationUnitsPermissions; }
            set
            {
                // A non-null value is stored by reference, not copied. Null clears the current
                // dictionary in place, which also empties it for anyone else holding that
                // instance.
                if (value != null)
                {
                    _organisationUnitsPermissions = value;
                    return;
                }

                _organisationUnitsPermissions.Clear();
            }
        }

        /// <summary>
        /// Id of the owner
        /// </summary>
        public int OwnerId { get; set; }

        /// <summary>
        /// Id of the new owner
        /// </summary>
        public int NewOwnerId { get; set; }

        /// <summary>
        /// Gets a new default authorization
        /// </summary>
        public static Authorization DefaultAuthorization
        {
            // A new instance on every call, with Global write but no value. IsActionAuthorized
            // denies it, while ItemOuAuthorizationChecker.GetUserRight, which ignores the value
            // flag, returns write.
            get { return new Authorization(); }
        }

        private Authorization()
        {
        }

        /// <summary>
        /// Constructor with global right none
        /// </summary>
        /// <param name="hasValue">whether the authorization has a value</param>
        public Authorization(bool hasValue)
        {
            _hasValue = hasValue;
            Global = Right.none;
        }

        /// <summary>
        /// Constructor with all values
        /// </summary>
        /// <param name="global">global right</param>
        /// <param name="ownerId">id of the owner</param>
        /// <param name="ouPermissions">rights per organisation unit</param>
        public Authorization(Right global, int ownerId, Dictionary<Guid, Right> ouPermissions)
        {
            _global = global;
            OwnerId = ownerId;
            // Stored by reference. A null here is kept as null, unlike in the property setter.
            _organisationUnitsPermissions = ouPermissions;
            _hasValue = true;
        }

        /// <summary>
        /// Checks whether the user has the required rights
        /// </summary>
        public bool IsActionAuthorized(AppUser user, Right rightsRequired)
        {
            if (!_hasValue)
            {
                return false;
            }

            // >= relies on Right values rising with the grant, with none lowest and write highest.
            if (OwnerId.Equals(user.UserId) || Global >= rightsRequired)
            {
                return true;
            }

            // One matching OU with enough right is sufficient.
            foreach (KeyValuePair<Guid, Right> pair in OrganisationUnitsPermissions)
            {
                if (user.OrganisationUnits.Contains(pair.Key) && pair.Value >= rightsRequired)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the initial authorization of an object for the given user
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when a required object is null</exception>
        public static void SetInitialAuthorizationValues(IAuthorized authorizedObject, AppUser appUser)
        {
            if (authorizedObject == null)
            {
                throw new ArgumentNullException(nameof(authorizedObject));
            }

            if (appUser == null)
            {
                throw new ArgumentNullException(nameof(appUser));
            }

            // The object supplies its own default global and OU rights.
            authorizedObject.Authorization = AuthorizationHelper.GetAuthorizationDefaultForOwnerUser(appUser, authorizedObject.OrgUnitRightDefaultValue, authorizedObject.GlobalRightDefaultValue);

            IRelatedAuthorization relatedAuthorization = authorizedObject as IRelatedAuthorization;
            if (relatedAuthorization != null &&
                relatedAuthorization.Authorization != null &&
                relatedAuthorization.GetRelatedGlobalRight(appUser) == Right.none)
            {
                relatedAuthorization.TakeAuthorizationOfRelatedItem(appUser);
            }
        }

        /// <summary>
        /// Gets the rights of the item OUs that are also part of the related authorization
        /// </summary>
        public static Dictionary<Guid, Right> GetIntersectionOfItemOUsRights(Dictionary<Guid, Right> authorizationModelOUs, Dictionary<Guid, Right> relatedAuthorizationModel)
        {
            // Keeps keys present in both, with values from the first. Example: {A: read, B: write}
            // and {B: none, C: read} give {B: write}.
            var commonKeys = new HashSet<Guid>(authorizationModelOUs.Keys);
            commonKeys.IntersectWith(relatedAuthorizationModel.Keys);

            return authorizationModelOUs
                .Where(x => commonKeys.Contains(x.Key))
                .ToDictionary(item => item.Key, item => item.Value);
        }
    }
}
