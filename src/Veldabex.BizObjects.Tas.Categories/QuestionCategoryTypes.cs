/*
 * Names the four kinds of question category; Basic has value zero.
 */
namespace Veldabex.BizObjects.Tas.Categories
{
    public enum QuestionCategoryTypes
    {
        Basic,
        Seminar,
        Topic,
        LearningTarget
    }
}
