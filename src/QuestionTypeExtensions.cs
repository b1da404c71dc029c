using System;

namespace EvnoNex.Resources.Enums;

/// <summary>
/// Extension methods for converting <see cref="QuestionType"/> to and from its YAML string representation.
/// </summary>
public static class QuestionTypeExtensions
{
    /// <summary>
    /// Converts the specified <see cref="QuestionType"/> to its YAML string representation.
    /// </summary>
    /// <param name="questionType">The question type to convert.</param>
    /// <returns>The string representation used in YAML (lowercase, with underscores).</returns>
    /// <exception cref="ArgumentOutOfRangeException">If the <paramref name="questionType"/> is not recognized.</exception>
    public static string ToStringValue(this QuestionType questionType) => questionType switch
    {
        QuestionType.SelectOne => "select_one",
        QuestionType.SelectMultiple => "select_multiple",
        QuestionType.Text => "text",
        QuestionType.Decimal => "decimal",
        QuestionType.Integer => "integer",
        QuestionType.Date => "date",
        QuestionType.Rank => "rank",
        QuestionType.Image => "image",
        QuestionType.Barcode => "barcode",
        QuestionType.Location => "location",
        QuestionType.Slider => "slider",
        QuestionType.Enumeration => "enumeration",
        QuestionType.CommercialStem => "commercial_stem",
        QuestionType.CollectionIntroduction => "collection_introduction",
        QuestionType.Invalid => "invalid",
        _ => throw new ArgumentOutOfRangeException(nameof(questionType), questionType, null),
    };

    /// <summary>
    /// Converts a YAML string representation to its corresponding <see cref="QuestionType"/> enum value.
    /// </summary>
    /// <param name="stringValue">The string representation (e.g., "select_one")</param>
    /// <returns>The corresponding <see cref="QuestionType"/> enum value, or <see cref="QuestionType.Invalid"/> if the string is not recognized.</returns>
    public static QuestionType FromStringValue(string stringValue) => stringValue switch
    {
        "select_one" => QuestionType.SelectOne,
        "select_multiple" => QuestionType.SelectMultiple,
        "text" => QuestionType.Text,
        "decimal" => QuestionType.Decimal,
        "integer" => QuestionType.Integer,
        "date" => QuestionType.Date,
        "rank" => QuestionType.Rank,
        "image" => QuestionType.Image,
        "barcode" => QuestionType.Barcode,
        "location" => QuestionType.Location,
        "slider" => QuestionType.Slider,
        "enumeration" => QuestionType.Enumeration,
        "commercial_stem" => QuestionType.CommercialStem,
        "collection_introduction" => QuestionType.CollectionIntroduction,
        "invalid" => QuestionType.Invalid,
        _ => QuestionType.Invalid,
    };
}
