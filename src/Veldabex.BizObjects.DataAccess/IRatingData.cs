using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Methods that return a DataTable report the total row count through totalRecords and carry no
    /// Result. The category edits report failure through Result, and DeleteItemCategoryComments
    /// reports it through a bool. SelectRatingCategories requires a fallback language id, but
    /// ReorderRatingCategories, MoveRatingCategoriesToPage and DeleteCategories accept null for it.
    /// CheckCategoriesForDeletion takes a required mandator id, whereas DeleteCategories takes a
    /// nullable one. DeleteCategories does not receive the check's answer, so callers run the check
    /// first and act on the returned titles themselves. Reorder, move and delete each return pairs
    /// of id and string. In SelectItemRatingComments the defaults are ascending dates, no
    /// restriction to non-empty comments, and anonymous ratings. A caller must therefore pass
    /// areRatingsAnonymous as false explicitly to treat ratings as non-anonymous. String, Boolean
    /// and Int32 in these signatures are the same types as string, bool and int.
    /// </summary>
    [ComVisible(true)]
    public interface IRatingData
    {
        /// <summary>
        /// Gets rating categories of a mandator for administration tool "Bewertungskategorien" page, including dropdown and weight
        /// </summary>
        /// <param name="mandatorId"></param>
        /// <param name="isMultiMandator">true if items belong to more than one mandator, in which case mandatorID is bascially useless when filtering</param>
        /// <param name="languageId"></param>
        /// <param name="fallbackLanguageId">to be used if <paramref name="languageId"/> is not set for a particular <see cref="RatingCategory"/></param>
        /// <param name="pageIndex"></param>
        /// <param name="recordsPerPage"></param>
        /// <param name="totalRecords"></param>
        /// <param name="globalFilter">optional filter int Kategoriebezeichnung, Training A, Freigabestatus and Gewichtung columns</param>
        /// <param name="itemTypeFilter">optional string of comma separated item types</param>
        /// <param name="lastModifiedByFilter">optional filter for the lastModifiedBy column</param>
        /// <returns></returns>
        DataTable SelectRatingCategories(Guid? mandatorId, Boolean isMultiMandator, int languageId, int fallbackLanguageId, int pageIndex, int recordsPerPage,
                                         out int totalRecords, String globalFilter = null, IEnumerable<ItemType> itemTypeFilter = null, String lastModifiedByFilter = null);

        /// <summary>
        /// Gets the unlocalized simple <see cref="RatingCategory"/> model.
        /// </summary>
        /// <param name="ratingCategoryId"></param>
        /// <returns></returns>
        Result<RatingCategory> GetRatingCategoryNonLocalized(Guid ratingCategoryId);

        /// <summary>
        /// Gets a list of non-localized <see cref="Resource"/>s from the database based on the <see cref="Resource.Id"/>.
        /// </summary>
        /// <param name="resourceId">Used to get multiple <see cref="Resource"/>s of a <see cref="Resource.Chain"/> or a single <see cref="Resource"/> when not applicable.</param>
        Result<List<Resource>> GetResources(Guid? resourceId);

        /// <summary>
        /// Reorders specified <see cref="RatingCategory"/> items being near given <paramref name="sortIndex"/>.<br/>
        /// Identifies the neighbours according to <paramref name="languageId"/> and <paramref name="fallbackLanguageId"/>.<br/>
        /// </summary>
        /// <param name="items">Items to reorder.</param>
        /// <param name="sortIndex">Target sort index to identify neighbours.</param>
        /// <param name="forMandatorId">The mandator to filter by.</param>
        /// <param name="isMultiMandator">True in case the items amongst themselfes should be considered to have different mandators.</param>
        /// <param name="languageId">To identify title translation.<br/>Used in case no translation found or multi mandator settings to identify mandator-specific title.</param>
        /// <param name="fallbackLanguageId">To identify title translation in case the less prefered language is wanted as fallback</param>
        Result<List<Tuple<Guid, String>>> ReorderRatingCategories(List<Guid> items, int sortIndex, Guid? forMandatorId, Boolean isMultiMandator, int languageId, int? fallbackLanguageId);

        /// <summary>
        /// Moves specified <see cref="RatingCategory"/> items being near given <paramref name="pageIndex"/> when using pagination which ignores reordering and is ordered by title AND languageId ASC.<br/>
        /// Identifies the neighbours according to <paramref name="languageId"/> and <paramref name="fallbackLanguageId"/>.<br/>
        /// </summary>
        /// <param name="items">Items to reorder.</param>
        /// <param name="pageIndex">Target page index to identify neighbours.</param>
        /// <param name="forMandatorId">The mandator to filter by.</param>
        /// <param name="isMultiMandator">True in case the items amongst themselfes should be considered to have different mandators.</param>
        /// <param name="globalFilter"> Value to paginate with, adding a value to the view that goes exactly 20 positions in the alphabet forward</param>
        /// <param name="languageId">To identify title translation.<br/>Used in case no translation found or multi mandator settings to identify mandator-specific title.</param>
        /// <param name="fallbackLanguageId">To identify title translation in case the less prefered language is wanted as fallback</param>
        Result<List<Tuple<Guid, String>>> MoveRatingCategoriesToPage(List<Guid> items, int pageIndex, Guid? forMandatorId, bool isMultiMandator, String globalFilter, String lastModifiedByFilter, int languageId, int? fallbackLanguageId, IEnumerable<ItemType> itemTypeFilter =null);

        /// <summary>
        /// Performs an early check for deletion of the given <see cref="RatingCategory"/> items.<br/>
        /// Returns a list of strings representing the title of <see cref="RatingCategory"/> items that cannot be deleted due to existing rating.
        /// </summary>
        /// <param name="items"></param>
        Result<List<string>> CheckCategoriesForDeletion(List<Guid> items, Guid mandatorId, Int32 languageId, Int32? fallbackLanguageId);

        /// <summary>
        /// Deletes given <see cref="RatingCategory"/> items.
        /// </summary>
        /// <param name="items">Items to delete.</param>
        /// <param name="deletingUserId"></param>
        /// <param name="mandatorId">Mandator attachted to given items - as these are used to paginated the available items.</param>
        /// <param name="isMultiMandator">True in case the items amongst themselfes should be considered to have different mandators.</param>
        /// <param name="languageId">To identify title translation.<br/>Used in case no translation found or multi mandator settings to identify mandator-specific title.</param>
        /// <param name="fallbackLanguageId">To identify title translation in case the less prefered language is wanted as fallback</param>
        Result<List<Tuple<Guid, String>>> DeleteCategories(List<Guid> items, int deletingUserId, Guid? mandatorId, Boolean isMultiMandator, int languageId, int? fallbackLanguageId);

        /// <summary>
        /// Creates new RatingCategory from given <see cref="RatingCategoryModel"/>
        /// The mandator data set of the <see cref="RatingCategoryModel.DataSet.CreatingMandator"/> is used for new records!
        /// </summary>
        /// <param name="creatingUserId">The ID of the creating user.</param>
        Result<Guid> New(RatingCategoryModel ratingCategory, Int32 creatingUserId, Boolean isMultiMandator, Boolean excludeCategoryFromRelatedItems);

        /// <summary>
        /// Updates all the RatingCategory with the given values of given <see cref="RatingCategoryModel"/>
        /// </summary>
        /// <param name="updatingUserId">The ID of the updating user.</param>
        Result<RatingCategory> Update(RatingCategoryModel ratingCategory, int updatingUserId);

        /// <summary>
        /// Returns ItemType values for one rating category, using the same enum that the
        /// itemTypeFilter parameters take.
        /// </summary>
        Result<List<ItemType>> GetItemTypes(Guid ratingCategoryId);

        /// <summary>
        /// Returns a filtered data table for item ratings.
        /// </summary>
        DataTable SelectItemRatingOverview(Guid mandatorId, String globalFilter, DateTime? fromDateFilter, DateTime? toDateFilter, ItemType? itemType, Boolean? trainingUsersFromAllMandators, List<int> ratingFilter, bool isMultiMandator, String sortColumn, bool isSortAscending, int pageIndex, int recordsPerpage, out int totalRecords);

        /// <summary>
        /// Returns a filtered data table for item category ratings.
        /// </summary>
        DataTable SelectItemRatingCategoriesOverview(Guid? userItemRating_id, String globalFilter, int language_id, int pageIndex, int recordsPerpage, out int totalRecords, Guid? mandator_id = null, DateTime? dateFrom = null, DateTime? dateTo = null);

        /// <summary>
        /// Returns a table with filtered ratings comments.
        /// </summary>
        DataTable SelectItemRatingComments(Guid item_id, Guid category_id, String commentFilter, String authorNameFilter, int pageIndex, int recordsPerPage, out int totalRecords,
                                           bool dateAscending = true, List<int> ratingFilter = null,
                                           Guid? mandator_id = null, DateTime? dateFrom = null, DateTime? dateTo = null, bool onlyNonEmtpyComments = false, bool areRatingsAnonymous = true);

        /// <summary>
        /// Deletes Item Category Comments by their given ids
        /// </summary>
        /// <param name="commentIds"></param>
        /// <returns>true if deleted without problems, otherwise false</returns>
        bool DeleteItemCategoryComments(List<Guid> commentIds, int deletingUserId);

        /// <summary>
        /// The mandator setting is nullable, so a caller without one passes null.
        /// </summary>
        List<int> GetRatingAvailableWeeks(int? mandatorRatingAvailabilityWeeks);
    }

}
