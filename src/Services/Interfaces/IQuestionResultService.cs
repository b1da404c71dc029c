using System;
using EvnoNex.Models;

namespace EvnoNex.Services.Interfaces
{
    /// <summary>Stores the answers raised by question views into their question model.</summary>
    public interface IQuestionResultService
    {
        void ProcessResultChange(QuestionModel question, object sender, EventArgs eventArgs);
        void PreprocessQuestion(QuestionModel question);
    }
}
