namespace EvnoNex.Resources.Enums
{
    /// <summary>
    /// Question types; the JSON strings are given by QuestionTypeExtensions.
    /// </summary>
    public enum QuestionType
    {
        SelectOne,
        SelectMultiple,
        Text,
        Decimal,
        Integer,
        Date,
        Rank,
        Image,
        Barcode,
        Location,
        Slider,
        Enumeration,
        CommercialStem,
        CollectionIntroduction,
        Invalid,
    }
}
