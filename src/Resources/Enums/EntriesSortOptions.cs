namespace EvnoNex.Resources.Enums
{
    /// <summary>
    /// Sort orders of the filled-forms list.
    /// </summary>
    public enum EntriesSortOptions
    {
        DateDescending,
        DateAscending,
        NameAscending,
        TypeAscending,
    }
}
