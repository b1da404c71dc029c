/*
 * Checks model serialization without the app or the portal. Question types must map to their
 * string values and back. A Form holding every kind of Result and extension data must survive
 * being saved as a JSON file and loaded with Form.LoadSavedFormAsync. A portal-shaped collection
 * question must expose its nested questions and image id.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using EvnoNex.Models;
using EvnoNex.Resources.Converters;
using EvnoNex.Resources.Enums;
using EvnoNex.Resources.Localization;

namespace EvnoNex.Tests;

public class ModelAndMappingTests
{
    [Fact]
    public void Every_question_type_maps_to_its_string_and_back()
    {
        // Round trip for each enum member. The string value with underscores removed must also
        // parse, ignoring case, to that same member, which ties the string values to the member
        // names.
        foreach (var type in Enum.GetValues<QuestionType>())
        {
            var value = type.ToStringValue();
            Assert.Equal(type, QuestionTypeExtensions.FromStringValue(value));
            Assert.True(Enum.TryParse<QuestionType>(value.Replace("_", ""), true, out var parsed) && parsed == type);
        }
        // A type string with no mapping yields Invalid rather than throwing.
        Assert.Equal(QuestionType.Invalid, QuestionTypeExtensions.FromStringValue("collection"));
    }

    [Fact]
    public async Task Saved_form_reads_back_its_answers_and_extension_data()
    {
        var form = new Form { Id = "F1", Title = "Inventaire" };
        // Each question holds a different Result type, so the loader's handling of each type is
        // checked separately.
        var stems = new QuestionModel { Name = "tiges", Type = "commercial_stem", Result = new List<CommercialStemEntry> { new() { Species = "ERS", Diameter = 24 } } };
        stems.SetExtensionValue("options", new CommercialStemOptions { Species = new() { "ERS", "BOJ" } });
        var member = new QuestionModel { Name = "essence", Type = "select_multiple", Result = new ObservableCollection<string> { "ERS" } };
        // Collection membership is kept as extension data: the parent's name, the instance number
        // and whether the parent is required.
        member.SetExtensionValue("_collectionParent", "arbres");
        member.SetExtensionValue("_collectionInstance", 2);
        member.SetExtensionValue("_collectionParentRequired", true);
        form.Questions.AddRange(new[]
        {
            stems,
            member,
            new QuestionModel { Name = "gps", Type = "location", Result = new Coordinates { Latitude = 46.8, Longitude = -71.2, Altitude = 50 } },
            new QuestionModel { Name = "compte", Type = "enumeration", Result = new ObservableCollection<int> { 1, 0 } },
            new QuestionModel { Name = "pente", Type = "slider", Result = 3 },
            new QuestionModel { Name = "points", Type = "location", Result = new List<Coordinates> { new() { Latitude = 46.8 } } },
        });
        var path = Path.Combine(TestEnvironment.Root, "saved-form.json");
        // The anonymous wrapper gives the file a top-level "form" property, as saved forms have.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { form }));

        var loaded = await Form.LoadSavedFormAsync(path);

        // The loaded form remembers the path it came from.
        Assert.Equal(path, loaded.FileName);
        // Clone must keep the typed List<CommercialStemEntry> rather than raw JSON, so the
        // diameter 24 can be read back.
        Assert.Equal("24", loaded.Clone().Questions[0].Result is List<CommercialStemEntry> l ? l[0].Diameter.ToString() : null);
        Assert.Equal(new[] { "ERS", "BOJ" }, loaded.Questions[0].GetExtensionValue<CommercialStemOptions>("options")!.Species);
        // A multiple-choice answer is restored as ObservableCollection<string>, and an enumeration
        // answer as ObservableCollection<int>.
        Assert.Equal(new[] { "ERS" }, (ObservableCollection<string>)loaded.Questions[1].Result!);
        Assert.Equal("arbres", loaded.Questions[1].GetExtensionValue<string>("_collectionParent"));
        Assert.Equal(2, loaded.Questions[1].GetExtensionValue<int>("_collectionInstance"));
        Assert.True(loaded.Questions[1].GetExtensionValue<bool>("_collectionParentRequired"));
        Assert.Equal(-71.2, Assert.IsType<Coordinates>(loaded.Questions[2].Result).Longitude);
        Assert.Equal(new[] { 1, 0 }, (ObservableCollection<int>)loaded.Questions[3].Result!);
        Assert.Equal(3, loaded.Questions[4].Result);
        // A list of coordinates is shown by the converter as the count of points collected, here
        // 1.
        Assert.StartsWith($"{AppResources.LocationPointsCollectedLabel}: 1",
            (string)new QuestionToStringConverter().Convert(loaded.Questions[5], typeof(string), null!, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void Template_nested_questions_are_read_from_the_portal_json()
    {
        const string json = """
            {"name":"arbres","type":"collection","questions":[{"name":"dhp","type":"integer","required":true}],"imageId":7}
            """;

        // Portal JSON is camelCase, so property matching ignores case; unknown keys such as
        // imageId land in extension data.
        var question = JsonSerializer.Deserialize<QuestionModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var clone = question.Clone();
        // Only the clone loses imageId, which shows the clone does not share extension data with
        // the original.
        clone.RemoveExtensionData("imageId");

        Assert.Equal("dhp", Assert.Single(question.GetNestedQuestions()).Name);
        Assert.Equal(7, question.GetImageInfo().ImageId);
        Assert.Null(clone.GetImageInfo().ImageId);
        // A collection question is a container, not something with its own answer.
        Assert.False(question.IsAnswerable());
    }
}
