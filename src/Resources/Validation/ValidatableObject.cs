using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvnoNex.Resources.Validation
{
    /// <summary>
    /// Base class for validatable objects
    /// </summary>
    /// <typeparam name="T">Type of the value</typeparam>
    public class ValidatableObject<T> : ObservableObject
    {
        private IEnumerable<string> _errors;
        private bool _isValid;
        private T? _value;


        /// <summary>
        /// List of validation errors
        /// </summary>
        public IEnumerable<string>? Errors
        {
            get => _errors;
            private set => SetProperty(ref _errors, value);
        }

        /// <summary>
        /// Whether the current value is valid
        /// </summary>
        public bool IsValid
        {
            get => _isValid;
            private set => SetProperty(ref _isValid, value);
        }

        /// <summary>
        /// The value to validate
        /// </summary>
        public T? Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        /// <summary>
        /// List of validation rules
        /// </summary>
        public List<IValidationRule<T>> Validations { get; } = new List<IValidationRule<T>>();

        /// <summary>
        /// Initializes a new instance of ValidatableObject
        /// </summary>
        public ValidatableObject()
        {
            _isValid = true;
            _errors = Array.Empty<string>();
        }

        /// <summary>
        /// Validates the current value against all validation rules
        /// </summary>
        /// <returns>True if valid, false otherwise</returns>
        public bool Validate()
        {
            Errors = Validations?.Where(v => !v.Check(Value)).Select(v => v.ValidationMessage).ToArray()
                    ?? Enumerable.Empty<string>();

            IsValid = !Errors.Any();
            return IsValid;
        }
    }
}
