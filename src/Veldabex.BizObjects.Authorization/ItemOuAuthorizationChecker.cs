using System;
using System.Collections.Generic;
using System.Linq;

using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.Authorization
{
    /// <summary>
    /// Helper class for checking (granting) OU/Item authorization.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ItemOuAuthorizationChecker
    {
        /// <summary>
        /// Gets the user item right that can be used to open an non-authorized item.
        /// </summary>
        /// <remarks>
        /// Order of check:
        ///  - write global right
        ///  - write right for item owner
        ///  - write right for OUs, where item is assigned to
        ///  - global:none and item:none are overwritten by user ou right
        /// </remarks>
        public static Right GetUserItemRight(IAppUser userToCheck, Right globalRight, Right maxUserOuRight, int ownerId, Guid itemId)
        {
            // The first hit wins, in this order: write global, owner, the all-items function,
            // maxUserOuRight, the item's OU rights, then the global right.
            if (userToCheck == null)
            {
                throw new ArgumentNullException(nameof(userToCheck));
            }

            // Check if write global right or owner right or function right is set. then return write!
            if (globalRight == Right.write ||
                ownerId.Equals(userToCheck.UserId) ||
                userToCheck.HasFunction(Function.FcnIsAuthorizedForAllItems))
            {
                return Right.write;
            }

            // not always return maxUserOuRight to be able to open a public item (R): Check max user ou right first
            if (maxUserOuRight != Right.none)
            {
                // in order to be able to open public assigned items with read only we return the max userou right
                return maxUserOuRight;
            }

            var organisationUnitsPermissions = new Dictionary<Guid, Right>();
            // On failure the local stays an empty dictionary, so the OU check is skipped and the
            // global right decides.
            BOItems.GetAssignedItemOrganisationUnitsPermissions(itemId).OnSuccess(p => organisationUnitsPermissions = p).OnFailure(organisationUnitsPermissions.Clear);

            if (organisationUnitsPermissions.Any())
            {
                // Any is checked first because Max on an empty sequence throws. Example: item OUs
                // {A: read, B: write} with the user in A only give read.
                var permissions = organisationUnitsPermissions.Where(pair => userToCheck.OrganisationUnits.Contains(pair.Key));
                Right right = permissions.Any() ? permissions.Max(pair => pair.Value) : Right.none;

                // A none from the OUs does not override the global right.
                if (right > Right.none)
                {
                    return right;
                }
            }

            // Never write here, since write returned earlier.
            return globalRight;
        }

        /// <summary>
        /// Gets right of the user according to hierarchy: global right -> ou right -> user ou right.
        /// </summary>
        public static Right GetUserRight(IAppUser userToCheck, Authorization authorization, Right? maxUserOuRight = null)
        {
            if (userToCheck == null)
            {
                throw new ArgumentNullException(nameof(userToCheck));
            }

            if (authorization == null)
            {
                throw new ArgumentNullException(nameof(authorization));
            }

            // Check if write global right or owner right or function right is set. then return write!
            if (authorization.Global == Right.write ||
                authorization.OwnerId.Equals(userToCheck.UserId) ||
                userToCheck.HasFunction(Function.FcnIsAuthorizedForAllItems))
            {
                return Right.write;
            }

            // A non-none maxUserOuRight wins over the OU rights even when lower: read is returned
            // although a matching OU may hold write.
            if (maxUserOuRight != null && maxUserOuRight.Value != Right.none)
            {
                return maxUserOuRight.Value;
            }

            Right right = Right.none;

            if (authorization.OrganisationUnitsPermissions.Any())
            {
                foreach (KeyValuePair<Guid, Right> pair in authorization.OrganisationUnitsPermissions)
                {
                    if (userToCheck.OrganisationUnits.Contains(pair.Key))
                    {
                        // write is the highest right, so the scan can stop.
                        if (pair.Value == Right.write)
                        {
                            right = pair.Value;
                            break;
                        }
                        else if (pair.Value > right)
                        {
                            right = pair.Value;
                        }
                    }
                }

                // Only the user's own OUs count. When none of them grants anything, the global
                // right applies.
                if (right > Right.none)
                {
                    return right;
                }
            }

            return authorization.Global;
        }

        /// <summary>
        /// Gets right of the user according to hierarchy: global right -> ou right -> user ou right.
        /// Authorized users can also be validated by functions
        /// </summary>
        public static Right GetUserRight(IAppUser userToCheck, Authorization authorization, List<Function> requiredFunctions, Right? maxUserOuRight = null)
        {
            // Same order as the overload above, except that any one of requiredFunctions grants
            // write instead of FcnIsAuthorizedForAllItems. An empty list grants nothing this way,
            // and a null list throws from Any.
            if (userToCheck == null)
            {
                throw new ArgumentNullException(nameof(userToCheck));
            }

            if (authorization == null)
            {
                throw new ArgumentNullException(nameof(authorization));
            }

            // Check if write global right or owner right or function right is set. then return write!
            if (authorization.Global == Right.write ||
                authorization.OwnerId.Equals(userToCheck.UserId) ||
                requiredFunctions.Any(f => userToCheck.HasFunction(f)))
            {
                return Right.write;
            }

            if (maxUserOuRight != null && maxUserOuRight.Value != Right.none)
            {
                return maxUserOuRight.Value;
            }

            Right right = Right.none;

            if (authorization.OrganisationUnitsPermissions.Any())
            {
                foreach (KeyValuePair<Guid, Right> pair in authorization.OrganisationUnitsPermissions)
                {
                    if (userToCheck.OrganisationUnits.Contains(pair.Key))
                    {
                        if (pair.Value == Right.write)
                        {
                            right = pair.Value;
                            break;
                        }
                        else if (pair.Value > right)
                        {
                            right = pair.Value;
                        }
                    }
                }

                if (right > Right.none)
                {
                    return right;
                }
            }

            return authorization.Global;
        }
    }
}
