/*
 * Operations on a form's collection questions, each taking the form and a question index;
 * ExpandCollectionQuestions runs before navigation starts, and the int results give the index the
 * survey continues at.
 */
using System.Collections.Generic;
using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Expands, enters, repeats and skips the collection (repeatable group) questions of a form.</summary>
    public interface ICollectionQuestionService
    {
        void ExpandCollectionQuestions(Form form);
        QuestionModel? RecreateIntroductionPage(List<QuestionModel> deletedQuestions);
        string? GetParentCollectionName(Form form, int questionIndex);
        string? GetParentCollectionDescription(Form form, int questionIndex);
        bool IsParentCollectionRequired(Form form, int questionIndex);
        bool IsLastNestedQuestionInCollection(Form form, int questionIndex);
        int RepeatCollection(Form form, int questionIndex);
        int EnterCollection(Form form, int questionIndex);
        /// <summary>
        /// SurveyViewModel reads a negative result as "nothing follows" and finishes the survey.
        /// </summary>
        int SkipCollection(Form form, int questionIndex);
        bool IsCollectionIntroduction(Form form, int questionIndex);
        void CollapseCollectionQuestions(Form form);
    }
}
