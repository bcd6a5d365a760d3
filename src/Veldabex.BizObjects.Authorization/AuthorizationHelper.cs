using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

using Veldabex.Core;
using Veldabex.Core.Enums;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Authorization
{
    /// <summary>
    /// Class containing convenience methods for authorization classes
    /// </summary>
    [ComVisible(true)]
    public class AuthorizationHelper
    {
        /// <summary>
        /// Tries to parse the Right enum from an object and returns Right.none if value is invalid
        /// </summary>
        public static Right ParseRight(object rightFieldValue)
        {
            // Null, DBNull from a database field and any text that TryParseEnum rejects all map to
            // none, so an unreadable value grants nothing.
            if (rightFieldValue == null ||
                rightFieldValue == System.DBNull.Value ||
                !CommonHelper.TryParseEnum(rightFieldValue.ToString(), out Right right))
            {
                return Right.none;
            }
            return right;
        }

        /// <summary>
        /// Gets the default authorization for an item owner. Owner has all rights, not modifying OUs and global rights
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when a required object is null</exception>
        public static Authorization GetAuthorizationDefaultForOwnerUser(AppUser ownerUser, Right defaultOrgUnitRight, Right defaultGlobalRight)
        {
            if (ownerUser == null)
            {
                throw new ArgumentNullException(nameof(ownerUser));
            }

            // Every OU of the owner gets the same right. A repeated OU id in OrganisationUnits
            // makes ToDictionary throw an ArgumentException.
            return new Authorization(defaultGlobalRight, ownerUser.UserId,
                ownerUser.OrganisationUnits.ToDictionary(key => key, value => defaultOrgUnitRight));
        }
    }
}
