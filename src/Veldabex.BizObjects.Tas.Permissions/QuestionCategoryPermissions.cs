using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Tas.Permissions
{
	/// <summary>
	/// Repräsentiert die Rechte zu einem Permissions
	/// </summary>
	[Serializable]
	public class QuestionCategoryPermissions : Permissions
	{
		#region Private Attribute
		private bool _checkQuestionPoolFunctions;
		#endregion

		#region Ctor
		/// <summary>
		/// Konstruktor der Klasse <see cref="QuestionCategoryPermissions"/>
		/// </summary>
		/// <param name="dl">Zu verwendender DL</param>
		/// <param name="cat">Die "Permission-Objektklasse" bzw. Klasse, in der sich das "PermissionObjekt" befindet für dede die Rechte bestehen sollen.</param>
		/// <param name="checkQuestionPoolFunctions">Gibt an, ob die QuestionPoolFunktionen überprüft werden sollen oder nicht<br/>
		/// false: Es werden nur "normale/einfache Permissions" überprüft.
		/// true: Es werden erst die Permissions der Funktionen überprüft anschließend die "normalen/einfachen Permissions".</param>
		public QuestionCategoryPermissions(DataLayer dl, QuestionCategory cat, bool checkQuestionPoolFunctions)
			: base(dl, (cat != null ? cat.Id : Guid.Empty))
		{
			_checkQuestionPoolFunctions = checkQuestionPoolFunctions;
			// A null category gives Guid.Empty as the object id and skips loading any ancestor
			// permissions.
			if (cat != null)
			{
                Guid parentId = cat.ParentId;
                cat = cat.Parent;
				if ((cat == null) && (parentId != Guid.Empty))
					cat = dl.GetQuestionCategory(parentId, new SerializeOptions(false, 0));
				while (cat != null)
				{
					base.LoadPermissions(dl, cat.Id, false);
					// The parent is fetched by id only when it is not already loaded and the
					// category does not name itself as parent. A self-parented category ends the
					// walk instead of looping.
					if ((cat.Parent == null) && (cat.ParentId != Guid.Empty) && (cat.Id != cat.ParentId))
						cat = dl.GetQuestionCategory(cat.ParentId, new SerializeOptions(false, 0));
					else
						cat = cat.Parent;
				}
			}
		}
		#endregion
		
		#region Methoden
		#region Public Methoden
		/// <summary>
		/// Liste der Benutzer bzw. <see cref="User"/> die in diesem Mandanten berechtigt sind.
		/// </summary>
		/// <param name="currentUser">Der aktuelle Benutzer vom "BOAppUser"'s der Informationen zum aktuellen Benutzer beinhaltet</param>
		/// <param name="mandatorId">Die Id des zu verwendenden Mandanten</param>
		/// <param name="withAlwaysPermitted">Gibt an, ob Personen die immer in Fragenpools sehen und bearbeiten dürfen hinzugefügt werden sollen.<br/><b>Wichtig:</b> Diese Personen können auch in Fragenpools sehen in denen sie selb nicht drin sind.</param>
		/// <returns></returns>
		public List<UserInfo> GetPermittableUsers(AppUser currentUser, Guid mandatorId, bool withAlwaysPermitted)
		{
			List<UserInfo> lstUser = new List<UserInfo>();
            Mandator mandator = BOMandator.GetMandator(mandatorId);
            // Müssen die Benutzer ermittelt werden, die immer Fragenpools sehen dürfen und sie hinzufügen
            foreach (DataRow drRole in BORole.Select(0, Guid.Empty).Rows)
            {
                bool useRole = false;
                int roleId = (int)drRole["id"];
                // Role id 100 always counts as an all-pools role. Other roles count only if the
                // mandator grants FcnHasAccessToAllQuestionPools. If the mandator is not found,
                // only role 100 qualifies.
                if (roleId == 100)
                {
                    useRole = true;
                }
                else
                {
                    if ((mandator != null) && (mandator.RoleFunctionGrid.GetRightByRoleIDAndFunctionShortcut(roleId, Function.FcnHasAccessToAllQuestionPools.ToString()) == true))
                        useRole = true;
                }
                // All-pools roles are skipped unless withAlwaysPermitted is true, and only roles
                // with some question management function contribute. A user holding several
                // qualifying roles is listed once per role.
                if (((useRole == false) || (withAlwaysPermitted == true)) && (BORole.HasRoleAnyQuestionManagementFunction(roleId, mandatorId) == true))
                {
                    int totalCount = 0;
                    foreach (DataRow drUser in BOUser.GetUsers(mandatorId, currentUser, BOUser.SortSpec.CodeNameAsc, 1, Int32.MaxValue, "%", null, roleId, null, ref totalCount, null).Rows)
                    {
                        int userId = (int) drUser["user_id"];
                        string userName = string.Format("{0}, {1} ({2})", drUser["lastName"].ToString(), drUser["firstName"].ToString(), drUser["loginName"].ToString());
                        lstUser.Add(new UserInfo(userId, userName));
                    }
                }
            }
			return lstUser;
		}

		/// <summary>
		/// Liste der Benutzer bzw. <see cref="User"/> die in diesem Mandanten berechtigt sind
		/// </summary>
		/// <param name="currentUser">Der aktuelle Benutzer vom "BOAppUser"'s der Informationen zum aktuellen Benutzer beinhaltet</param>
		/// <param name="mandatorId">Die Id des zu verwendenden Mandanten</param>
		/// <returns></returns>
		public override List<UserInfo> GetPermittableUsers(AppUser currentUser, Guid mandatorId)
		{
			return GetPermittableUsers(currentUser, mandatorId, false);
		}

		/// <summary>
		/// Gibt an, ob der Benutzer berechtigt ist
		/// </summary>
		/// <param name="userId">Zu prüfender Benutzer</param>
		/// <param name="mandatorId">Zu verwendender Mandant</param>
		/// <param name="checkUpToRoot">true: Prüft die aufgeführten Fragenpools rekursiv nach oben. Wird ein Fragenpool gefunden, auf dem der Benutzer Rechte hat, so wird true zurückgegeben.<br/>false: Es werden nur die aufgeführten Fragenpool geprüft</param>
		/// <param name="checkDown">true: Prüft die aufgeführten Fragenpools und deren Unterfragenpools rekursiv bis es ein zutreffender QP gefunden wird oder es keine Unterkategorien mehr gibt.<br/>false: Es werden nur die aufgeführten Fragenpool geprüft</param>
		/// <returns></returns>
		public override bool IsUserPermitted(int userId, Guid mandatorId, bool checkUpToRoot, bool checkDown)
		{
            if (BORole.IsPlattformAdmin(userId, mandatorId))
				return true;

			Mandator mandator = BOMandator.GetMandator(mandatorId);
			DataRow[] roleRows = BORole.Select(userId, mandatorId).Select();
			// Only the user's highest role id is checked for all-pools access; the user's other
			// roles are not considered here.
			if ((mandator != null) && (roleRows.Length > 0) && (mandator.RoleFunctionGrid.GetRightByRoleIDAndFunctionShortcut(roleRows.Max(x => (int)x["id"]) /* höchste RoleId */, Function.FcnHasAccessToAllQuestionPools.ToString()) == true))
				return true;

			// Prüfung der Kategorie-Ebene
			return base.IsUserPermitted(userId, mandatorId, checkUpToRoot, checkDown);
		}

		/// <summary>
		/// Event, welches beim Speichern der Berechtigungen aufgerufen wird
		/// </summary>
		/// <param name="dl">Zu verwendender DL</param>
		/// <param name="objectId">Die Id des Objekts suf das Event reagieren soll</param>
		/// <param name="userId">Die ID des Benutzers von dem das Event ausgeführt wird.</param>
		protected override void OnAfterSavePermissions(DataLayer dl, Guid objectId, int userId)
		{
			// Bestimmung der Kategorie
			QuestionCategory cat = dl.GetQuestionCategory(objectId, new SerializeOptions(false, 0));
			if (cat != null)
			{
				// Seminar categories do not pass their state up to their parents. Either way, the
				// rows of this user below the category are then deleted, because the setting just
				// saved now governs that subtree.
				if (!(cat is QuestionCategorySeminar))
					this.UpdateParentAllowedAtChildren(dl, cat.ParentId, objectId, userId, this.IsUserPermitted(userId, cat.MandatorId, false, true));
				// Die "Permissions" dieses Objekts in den Unterkategorien löschen.
				this.RemovePermissionObjectInAllChildren(dl, objectId, userId);
			}
		}
		#endregion

		#region Protected Methoden
		/// <summary>
		/// Aktualisiert die Rechte der Elternkategorien der Kategorie eines "Permission-Objects"<br/>
		/// Es werden die übergebene Parentkategorie und deren Parent Kategorie überprüft und aktualisiert.
		/// </summary>
		/// <param name="dl">Zu verwendender DL</param>
		/// <param name="parentCategoryId">Id der zu prüfenden (Eltern)Kategorie</param>
		/// <param name="childCategoryId">Id der Child Kategorie, in der das "Permission-Objekt" liegt</param>
		/// <param name="userId">Id des Benutzer, von dem die Aktion ausgeführt wird</param>
		/// <param name="allowedAtChildren">Gibt an, ob in den Unterkategorien Rechte für das "Permission-Objekt" vorhanden sind (true) oder nicht (false).</param>
		protected void UpdateParentAllowedAtChildren(DataLayer dl, Guid parentCategoryId, Guid childCategoryId, int userId, bool allowedAtChildren)
		{
			// Parent ermitteln
			QuestionCategory cat = dl.GetQuestionCategory(parentCategoryId, new SerializeOptions(false, 1));    // nur 1 Ebene die "direkten Children"
			// Depth 1 loads the direct children, which the sibling check below needs. A missing
			// parent ends the upward propagation.
			if (cat == null) return;
			// die Permission zur ParentKategorie holen
			DataLayer.PermissionInfo permInfo = dl.GetPermission(parentCategoryId, userId);
			if (permInfo == null)
			{
				if (allowedAtChildren == false)
				{
					// nichts machen, wenn keine Permission für diese Parentkategorie vorhanden ist und in den Unterkategorien keine Permission vorhanden sind
					return;
				}
				else // die Permission anlegen
					dl.SavePermission(parentCategoryId, userId, false, true);
			}
			else
			{
				// prüfen, ob in den "anderen Unterkategorien" Permissions auf dieses "Permission-Object" existiert und false == allowedAtChildren.
				if (allowedAtChildren == false)
				{
					// prüfen ob eine andere ZielRechtPermission in den Unterordnern vergeben ist
					foreach (QuestionCategory checkChildCat in cat.Children)
					{
						// The child that triggered this call is skipped, because its state already
						// arrives as allowedAtChildren.
						if (checkChildCat.Id != childCategoryId)
						{
							DataLayer.PermissionInfo permInfoChild = dl.GetPermission(checkChildCat.Id, userId);
							if (permInfoChild != null)
							{
								allowedAtChildren |= (permInfoChild.Allowed || permInfoChild.AllowedAtChildren);
							}
						}
					}
				}

				// An unchanged value stops the recursion, so ancestors further up are not
				// rewritten.
				if (permInfo.AllowedAtChildren == allowedAtChildren) return;    // das Recht ist schon mit dem übergebenen Wert vorhanden.
				dl.SavePermission(parentCategoryId, userId, permInfo.Allowed, allowedAtChildren);
				// For the grandparent, this parent counts as a permitted child if it is allowed
				// itself.
				allowedAtChildren |= permInfo.Allowed;
			}
			// evtl. der Parent schlzeßen und nochmals die Rechte aktualisieren lassen.
            if (!(cat is QuestionCategorySeminar))
            {
				this.UpdateParentAllowedAtChildren(dl, cat.ParentId, parentCategoryId, userId, allowedAtChildren);
			}
		}
		/// <summary>
		/// Methode, die die "Permissions" dieses Objekts in den Unterkategorien löschen.
		/// </summary>
		/// <param name="dl">Zu verwendender DL</param>
		/// <param name="objectId">Die Id des Objekts, dessen "Permission" gelöscht werden soll</param>
		/// <param name="userId">Die Id des Benutzers, von dem diese Aktion ausgeführt wird.</param>
		protected void RemovePermissionObjectInAllChildren(DataLayer dl, Guid objectId, int userId)
		{
			// Bestimmung der Kategorie
			QuestionCategory cat = dl.GetQuestionCategory(objectId, new SerializeOptions(false, 1));
			if (cat == null)
				return;

			foreach (QuestionCategory childCat in cat.Children)
			{
				// The walk only descends below a child whose row was actually deleted. Descendants
				// under a child without its own row are not visited.
				if (dl.DeleteTasPermissionPhysical(childCat.Id, userId) == true)
					this.RemovePermissionObjectInAllChildren(dl, childCat.Id, userId);
			}
		}
		#endregion
		#endregion
	}
}
