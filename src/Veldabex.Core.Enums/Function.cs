using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>functions of the role function grid, known by their shortcut (the name)</summary>
    [ComVisible(true)]
    public enum Function
    {
        /// <summary>
        /// Members are known by name, so renaming one changes which function it refers to.
        /// </summary>
        FcnIsAuthorizedForAllItems,
        FcnIsAuthorizedForAllTGs,
        FcnHasAccessToAllQuestionPools,
        FcnIsAuthorizedForExternalActionsOnAllOrgUnitUsers
    }
}
