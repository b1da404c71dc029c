namespace EvnoNex.Resources.Validation
{
    /// <summary>
    /// A rule checked by <see cref="ValidatableObject{T}"/>.
    /// </summary>
    public interface IValidationRule<T>
    {
        string ValidationMessage { get; set; }

        bool Check(T value);
    }
}
