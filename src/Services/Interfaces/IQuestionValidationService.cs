using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Validates the answer given to a question.</summary>
    public interface IQuestionValidationService
    {
        bool IsAnswerInvalid(QuestionModel? question);
        ValidationResult ValidateAnswer(QuestionModel? question);
    }
}
