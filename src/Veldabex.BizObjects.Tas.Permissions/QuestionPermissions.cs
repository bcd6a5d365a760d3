using System;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Categories;

namespace Veldabex.BizObjects.Tas.Permissions
{
	/// <summary>
	/// Repräsentiert die Rechte zu einem Permissions
	/// </summary>
	[Serializable]
	public class QuestionPermissions
	{
        #region Ctor
        /// <summary>
        /// Konstruktor der Klasse <see cref="QuestionPermissions"/>
        /// </summary>
        public QuestionPermissions()
        {
        }
        #endregion
    }
}
