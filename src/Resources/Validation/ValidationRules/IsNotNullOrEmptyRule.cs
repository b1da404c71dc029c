namespace EvnoNex.Resources.Validation.ValidationRules
{
    /// <summary>
    /// Validation rule that checks if a string value is not null or empty
    /// </summary>
    /// <typeparam name="T">Type of the value to validate (must be string or object)</typeparam>
    public class IsNotNullOrEmptyRule<T> : IValidationRule<T>
    {
        /// <summary>
        /// Error message to display when validation fails
        /// </summary>
        public string ValidationMessage { get; set; }

        /// <summary>
        /// Checks if the provided value is not null or empty
        /// </summary>
        /// <param name="value">Value to validate</param>
        public bool Check(T value)
        {
            return value is string str && !string.IsNullOrWhiteSpace(str);
        }
    }
}
