/*
 * The outcome of validating an answer. Only an invalid result carries an error message.
 */
namespace EvnoNex.Models
{
    /// <summary>
    /// Outcome of validating an answer.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }

        public string? ErrorMessage { get; set; }

        public static ValidationResult Valid() => new() { IsValid = true };

        public static ValidationResult Invalid(string message) => new() { IsValid = false, ErrorMessage = message };
    }
}
