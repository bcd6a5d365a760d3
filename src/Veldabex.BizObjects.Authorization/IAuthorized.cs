using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authorization
{
    /// <summary>
    /// Models an item that has an authorization.
    /// </summary>
    [ComVisible(true)]
    public interface IAuthorized
    {
        /// <summary>
        /// The authorization of the item containing all Editing-/Visible-/Assignment- Rights for global and organisation unit relations.
        /// </summary>
        Authorization Authorization { get; set; }

        /// <summary>
        /// the default value for this item for its right in the organisation units
        /// </summary>
        Right OrgUnitRightDefaultValue { get; }

        /// <summary>
        /// the default value for this item for its global right
        /// </summary>
        Right GlobalRightDefaultValue { get; }
    }

    /// <summary>
    /// Implemented by an item whose rights are derived from the authorizations of its related items
    /// rather than set directly. The organisation unit dictionary is keyed by organisation unit id,
    /// and SetAuthorizationOfDistributedItem is the member that sets both the global and the
    /// per-unit rights.
    /// </summary>
    [ComVisible(true)]
    public interface IDistributableAuthorization
    {
        /// <summary>
        /// The global visibility and editing rights of the distributed item because of the authorizations of all related items.
        /// </summary>
        Right DistributedGlobalRight { get; }

        /// <summary>
        /// The visibility and editing rights for each organisation unit of the distributed item because of the authorizations of all related items.
        /// </summary>
        Dictionary<Guid, Right> DistributedOrganisationUnitsRights { get; }

        /// <summary>
        /// Distribute and set the global visibility and editing rights as well as the visibility and editing rights for all organisation units 
        /// of the distributed item because of the authorizations of all related items.
        /// </summary>
        void SetAuthorizationOfDistributedItem();
    }

    /// <summary>
    /// Extends IAuthorized, so an implementer also carries its own Authorization and both default
    /// rights. The related rights are worked out per AppUser, so a result obtained for one user
    /// does not stand for another user. TakeAuthorizationOfRelatedItem also needs the user for whom
    /// the rights are aggregated.
    /// </summary>
    [ComVisible(true)]
    public interface IRelatedAuthorization : IAuthorized
    {
        /// <summary>
        /// Nested interfaces cannot be declared const, so this property provides a replacement constant definition.
        /// </summary>
        ItemType RelatedItemType { get; }

        /// <summary>
        /// Gets the global right of an item in relation to the authorization of the item.
        /// </summary>
        /// <param name="appUser">The user for whom the right is to determine.</param>
        /// <returns>The global right of an item in relation to the authorization of the item.</returns>
        Right GetRelatedGlobalRight(AppUser appUser);

        /// <summary>
        /// Gets the organisation unit rights of an item in relation to the authorization of the item.
        /// </summary>
        /// <param name="appUser">The user for whom the right is to determine.</param>
        /// <returns>The organisation unit rights of an item in relation to the authorization of the item.</returns>
        Dictionary<Guid, Right> GetRelatedOrganisationUnitsRights(AppUser appUser);

        /// <summary>
        /// Takes the authorizations of the item for its relation to another item.
        /// </summary>
        /// <param name="appUser">The user for whom the right have to be aggregated.</param>
        void TakeAuthorizationOfRelatedItem(AppUser appUser);
    }


}
