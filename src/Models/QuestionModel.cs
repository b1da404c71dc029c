/*
 * Holds one question and its answer as read from JSON, and gives typed access to the properties it
 * does not declare. System.Text.Json fills the declared properties, puts the rest into
 * ExtensionData and leaves Result as a JsonElement. OnDeserialized then turns Result into the
 * runtime type chosen by Type. GetExtensionValue reads an entry whether it is still a JsonElement
 * or a value stored by SetExtensionValue. Clone and CopyResult copy the answer shapes that
 * NormaliseResult produces, so a copy's answer can change without touching the original.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvnoNex.Models
{
    /// <summary>
    /// Reference to the image attached to a question, if any.
    /// </summary>
    public readonly record struct QuestionImageInfo(int? ImageId);

    /// <summary>
    /// One question of a form, as read from templates, backups and filled forms.
    /// </summary>
    public class QuestionModel : IJsonOnDeserialized
    {
        /// <summary>Case-insensitive options used for every nested (de)serialisation.</summary>
        internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Extension data keeps the JSON spelling and the dictionary lookup is case-sensitive, so
        /// only a property named exactly "questions" is found.
        /// </summary>
        private const string NestedQuestionsKey = "questions";

        public string? Name { get; set; }

        public string? Description { get; set; }

        /// <summary>Snake_case question type, e.g. "select_one" (see QuestionTypeExtensions).</summary>
        public string Type { get; set; } = string.Empty;

        public bool Required { get; set; }

        public bool Identifier { get; set; }

        public List<string>? Choices { get; set; }

        /// <summary>The answer; its runtime type depends on <see cref="Type"/>.</summary>
        public object? Result { get; set; }

        /// <summary>Every JSON property not declared above (nested questions, options, collection metadata...).</summary>
        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }

        /// <summary>
        /// Returns the extension value stored under <paramref name="key"/>, whether it is a typed
        /// in-memory value or a JsonElement; default when missing or not convertible.
        /// </summary>
        public T? GetExtensionValue<T>(string key)
        {
            if (ExtensionData == null || !ExtensionData.TryGetValue(key, out var value) || value == null)
                return default;

            // A value stored by SetExtensionValue comes back as the same instance, so changes made
            // to it also change the stored value.
            if (value is T typed)
                return typed;

            try
            {
                var element = value is JsonElement json ? json : JsonSerializer.SerializeToElement(value, JsonOptions);
                if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                    return default;
                return element.Deserialize<T>(JsonOptions);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
            {
                // An element of the wrong shape, such as "imageId": "abc" read as int?, gives
                // default instead of throwing.
                return default;
            }
        }

        public void SetExtensionValue(string key, object? value)
        {
            ExtensionData ??= new Dictionary<string, object>();
            // A null is stored as given; GetExtensionValue then returns default for it, as it does
            // for a missing key.
            ExtensionData[key] = value!;
        }

        public void RemoveExtensionData(string key)
        {
            ExtensionData?.Remove(key);
        }

        /// <summary>Nested questions of a collection (extension key "questions"); never null.</summary>
        public List<QuestionModel> GetNestedQuestions()
        {
            // On a freshly loaded question, each call deserialises a new list, so edits are lost
            // unless they are passed to SetNestedQuestions.
            return GetExtensionValue<List<QuestionModel>>(NestedQuestionsKey) ?? new List<QuestionModel>();
        }

        public void SetNestedQuestions(List<QuestionModel> questions)
        {
            SetExtensionValue(NestedQuestionsKey, questions);
        }

        /// <summary>Deep copy: own extension dictionary, choices list and result.</summary>
        public QuestionModel Clone()
        {
            // Nested question lists are cloned, but other extension values, such as JsonElements
            // or stored option objects, are shared by reference between the copies.
            return new QuestionModel
            {
                Name = Name,
                Description = Description,
                Type = Type,
                Required = Required,
                Identifier = Identifier,
                Choices = Choices == null ? null : new List<string>(Choices),
                Result = CopyResult(Result),
                ExtensionData = ExtensionData?.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value is List<QuestionModel> nested ? nested.Select(q => q.Clone()).ToList() : kv.Value),
            };
        }

        /// <summary>Collections and their introduction pages are not answered directly.</summary>
        public bool IsAnswerable()
        {
            // A null Type gives null here and counts as answerable. Case is ignored, so
            // "Collection" is also excluded.
            var type = Type?.ToLowerInvariant();
            return type != "collection_introduction" && type != "collection";
        }

        public QuestionImageInfo GetImageInfo()
        {
            // The portal's key for the question image is unknown; "imageId" (an int) is assumed.
            return new QuestionImageInfo(GetExtensionValue<int?>("imageId"));
        }

        /// <summary>Converts the JsonElement left in <see cref="Result"/> back to the type used at runtime.</summary>
        public void OnDeserialized()
        {
            // Runs after every property has been read, so Type is already set. A JSON null leaves
            // Result null and returns here.
            if (Result is not JsonElement element)
                return;

            try
            {
                Result = NormaliseResult(element);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                // A malformed answer, such as an enumeration array holding a string, becomes null
                // so the rest of the form still loads.
                Result = null;
            }
        }

        private object? NormaliseResult(JsonElement element)
        {
            if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                return null;

            switch ((Type ?? string.Empty).ToLowerInvariant())
            {
                case "text":
                case "decimal":
                case "integer":
                case "date":
                case "select_one":
                    // Numbers and booleans keep their raw JSON text: 3.50 stays "3.50" and true
                    // becomes "true".
                    return AsString(element);

                case "select_multiple":
                case "rank":
                case "image":
                case "barcode":
                    // Items go through AsString, so ["a", 2, null] becomes "a", "2" and an empty
                    // string. A lone string becomes a one-item collection, and any other kind
                    // gives null.
                    if (element.ValueKind == JsonValueKind.Array)
                        return new ObservableCollection<string>(element.EnumerateArray().Select(e => AsString(e) ?? string.Empty));
                    return element.ValueKind == JsonValueKind.String
                        ? new ObservableCollection<string> { element.GetString()! }
                        : null;

                case "enumeration":
                    return element.ValueKind == JsonValueKind.Array
                        ? element.Deserialize<ObservableCollection<int>>(JsonOptions)
                        : null;

                case "location":
                    // A single position becomes Coordinates and an array becomes
                    // List<Coordinates>, so readers must handle both shapes.
                    return element.ValueKind switch
                    {
                        JsonValueKind.Object => element.Deserialize<Coordinates>(JsonOptions),
                        JsonValueKind.Array => element.Deserialize<List<Coordinates>>(JsonOptions),
                        _ => null,
                    };

                case "slider":
                    // Whole numbers in int range become int and all others become double: 5 gives
                    // 5, 5.5 gives 5.5 and 3000000000 gives a double.
                    if (element.ValueKind == JsonValueKind.Number)
                        return element.TryGetInt32(out var i) ? (object)i : element.GetDouble();
                    // Strings are parsed with the invariant culture: "7" gives 7 and "7.5" gives
                    // 7.5, while "7,5" or any other text falls through to null.
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        var s = element.GetString();
                        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var si))
                            return si;
                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var sd))
                            return sd;
                    }
                    return null;

                case "commercial_stem":
                    return element.ValueKind == JsonValueKind.Array
                        ? element.Deserialize<List<CommercialStemEntry>>(JsonOptions)
                        : null;

                case "collection":
                    // Each inner list holds the questions of one filled instance, and each nested
                    // question converts its own Result in its own OnDeserialized.
                    return element.ValueKind == JsonValueKind.Array
                        ? element.Deserialize<List<List<QuestionModel>>>(JsonOptions)
                        : null;

                // Types not listed, including "collection_introduction" and an empty Type, lose
                // any stored answer.
                default:
                    return null;
            }
        }

        private static string? AsString(JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => element.GetRawText(),
        };

        /// <summary>
        /// Each copy keeps the runtime type that NormaliseResult produced. The JSON round trip
        /// gives Coordinates and stem lists new objects, including their Points lists.
        /// </summary>
        private static object? CopyResult(object? result) => result switch
        {
            ObservableCollection<string> strings => new ObservableCollection<string>(strings),
            ObservableCollection<int> ints => new ObservableCollection<int>(ints),
            List<List<QuestionModel>> instances => instances.Select(l => l.Select(q => q.Clone()).ToList()).ToList(),
            Coordinates or List<Coordinates> or List<CommercialStemEntry> =>
                JsonSerializer.SerializeToElement(result, result.GetType(), JsonOptions).Deserialize(result.GetType(), JsonOptions),
            _ => result, // strings, numbers, null and JsonElement are immutable
        };
    }
}
