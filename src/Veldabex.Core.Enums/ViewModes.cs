using System.Runtime.InteropServices;

namespace Veldabex.Core.Enums
{
    /// <summary>initial view of the courses assigned to a curriculum (setting LearnerDesktop.Curriculum.View.Initial)</summary>
    [ComVisible(true)]
    public enum CurriculumAssignedCoursesViewMode
    {
        /// <summary>
        /// Explicit numbers keep each member's value fixed if the members are reordered.
        /// </summary>
        TopicAreaView = 0,
        ListView = 1
    }

    /// <summary>which training titles the trainings dropdown filter offers (setting ...DropdownFilter.TrainingTitlesSelection)</summary>
    [ComVisible(true)]
    public enum TrainingTitlesSelectionType
    {
        /// <summary>
        /// All is 0, the default value of this enum.
        /// </summary>
        All = 0,
        Active = 1
    }
}
