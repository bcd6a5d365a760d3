/*
 * Chooses the QTI exporter for a question by its type: single choice and multiple choice questions
 * both get the choice exporter.
 */
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Questions {
    public class QuestionExporterFactoryQTI : IQuestionExporterFactory
    {

        #region "Implementation of IQuestionExporterFactory"

        public IQuestionExporterExternal GetExporter(Question question)
        {
            QuestionExporterQTI questionExporter = null;

            switch(question.Type)
            {
                case Question.QuestionType.SingleChoice:
                    questionExporter = new QuestionExporterQTIChoice(question);
                    break;
                case Question.QuestionType.MultipleChoice:
                    questionExporter = new QuestionExporterQTIChoice(question);
                    break;
            }

            // Any other question type leaves this null, so callers get null back.
            return questionExporter;
        }

        #endregion
    }
}
