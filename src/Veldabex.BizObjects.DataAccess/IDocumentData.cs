using System;
using System.Linq;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using static Veldabex.Core.Result;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Temp versions are addressed by document id plus version. CreateTempVersion returns the
    /// document carrying the new version's data, and RemoveTempVersion needs that same id and
    /// version to undo it. RemoveTempVersion reports only a bool, not a Result.
    /// </summary>
    [ComVisible(true)]
    public interface IDocumentData
    {
        /// <summary>
        /// Read document from database: where id is set search for id, where id = null search for folder name
        /// </summary>
        /// <param name="id"></param>
        /// <param name="folderName"></param>
        /// <param name="mandator_id"></param>
        /// <param name="user_id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        DocumentModel GetDocument(Guid? id, string folderName, Guid mandator_id, int user_id, int? version = null);

        /// <summary>
        /// Read document from database
        /// </summary>
        /// <param name="id"></param>
        /// <param name="mandator_id"></param>
        /// <param name="user_id"></param>
        /// <returns></returns>
        DocumentModel GetDocument(Guid? id, Guid mandator_id, int user_id);

        /// <summary>
        /// Read document from database
        /// </summary>
        /// <param name="id"></param>
        /// <param name="user_id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        DocumentModel GetDocument(Guid? id, int user_id, int? version);

        /// <summary>
        /// Looks up by folder name without an id or version. The first overload takes the same
        /// folder-name path when its id is null.
        /// </summary>
        DocumentModel GetDocument(string folderName, Guid mandator_id, int user_id);

        /// <summary>
        /// Creates temp versions from given document and returns a modified document including the new version's data.<br/>
        /// For better scalability this method will not part of the <see cref="Document"/>, since <see cref="Document"/>
        /// is also used on multiple non-bulk-update scenarios.
        /// </summary>
        /// <param name="document">The original item to copy into a temporary version.</param>
        /// <returns>The modified <paramref name="document"/>.</returns>
        Result<Document> CreateTempVersion(Document document);

        /// <summary>
        /// Remove entry for DocumentBO entry with the specified id and version
        /// Delete physical file for temp DocumentBO version in directory temp
        /// </summary>
        /// <param name="id"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        bool RemoveTempVersion(Guid id, int version);
    }
}
