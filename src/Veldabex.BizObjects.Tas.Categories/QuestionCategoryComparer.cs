using System.Collections;
using System.Collections.Generic;
using System;

namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// This class is an Implementation of the generic IComparer <QuestionCategory>
    /// for the Linq OrderBy and OrderByDescending methods
    /// With this all QuestionCategoryTopics- or Learning Targets- (and all other Categories)
    /// can be sorted by their specific language.
    ///	For sorting all Categories by name :
    ///  -->> var sorted_list = All_Categorys.OrderBy(p => p, new QuestionCategoryComparer(languageId)).ToList();
    /// Learning Targets that both have an internal name are sorted by their internal name.
    /// </summary>
    public class QuestionCategoryComparer : IComparer<QuestionCategory>
    {
        private int _languageId;
        private LanguagePrefs _langPrefs;

        /// <summary>
        /// When preferences are given they take precedence in Compare; the language id then stays 0
        /// and is not used.
        /// </summary>
        public QuestionCategoryComparer(LanguagePrefs langPrefs)
        {
            _langPrefs = langPrefs;
        }

        public QuestionCategoryComparer(int languageId)
        {
            _languageId = languageId;
        }

        #region IComparer<QuestionCategory> Members

        public int Compare(QuestionCategory x, QuestionCategory y)
        {
            // test if the Questioncategory object is a Learning Target (they can contain an InternalName)
            if (x is QuestionCategoryLearningTarget && y is QuestionCategoryLearningTarget)
            {
                // cast the QuestionCategory object to a Learning Target Object so it can contain an InternalName
                QuestionCategoryLearningTarget lrX = (QuestionCategoryLearningTarget)x;
                QuestionCategoryLearningTarget lrY = (QuestionCategoryLearningTarget)y;

                // test if the inernal name property of both learning targets is filled and return with it
                if (lrX.InternalName != null && lrX.InternalName != "" && lrY.InternalName != null && lrY.InternalName != "")
                {
                    // Only used when both are learning targets with non-empty internal names; any
                    // other pair, including a learning target compared with a plain category,
                    // falls back to the display name.
                    return new System.Collections.CaseInsensitiveComparer().Compare(lrX.InternalName, lrY.InternalName);
                }
            }

            // otherwise compare by the Name of the QuestionCategory

            // convert x and y to their strings for the name
            string xn = (x != null && x.Name != null ? (_langPrefs != null ? x.Name.GetText(_langPrefs) : x.Name.GetText(_languageId, true)) : string.Empty);
            // A missing category, name or text counts as empty, so it sorts before every non-empty
            // name.
            if (xn == null) xn = string.Empty;
            string yn = (y != null && y.Name != null ? (_langPrefs != null ? y.Name.GetText(_langPrefs) : y.Name.GetText(_languageId, true)) : string.Empty);
            if (yn == null) yn = string.Empty;

            // The default CaseInsensitiveComparer compares using the current thread culture.
            return new System.Collections.CaseInsensitiveComparer().Compare(xn, yn);
        }

        #endregion


    }
}
