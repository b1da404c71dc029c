/*
 * Checks CollectionQuestionService on a small form whose collections hold nested questions.
 * Expanding turns each collection into an introduction page, and entering or repeating puts an
 * instance of its nested questions into the flat question list. The questions of a deleted
 * instance rebuild the introduction. The methods take the form and an index into form.Questions,
 * and return -1 where that index is not a fitting question.
 */
using EvnoNex.Models;
using EvnoNex.Services;

namespace EvnoNex.Tests;

public class CollectionQuestionServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test has its own service; each
    /// test also builds its own form.
    /// </summary>
    private readonly CollectionQuestionService _service = new();

    /// <summary>
    /// Index 1 holds a collection with two nested questions and index 2 one with none; dhp is
    /// required but the collection itself is not.
    /// </summary>
    private static Form FormWithCollection() => new()
    {
        Title = "Inventaire",
        Questions =
        {
            new QuestionModel { Name = "site", Type = "text", Required = true },
            CollectionOf("arbres", "Arbres",
                new QuestionModel { Name = "essence", Type = "select_one", Choices = new() { "Érable", "Bouleau" } },
                new QuestionModel { Name = "dhp", Type = "integer", Required = true }),
            CollectionOf("vide", "Vide"),
            new QuestionModel { Name = "note", Type = "text" },
        }
    };

    private static QuestionModel CollectionOf(string name, string description, params QuestionModel[] nested)
    {
        // Nested questions are set through SetNestedQuestions rather than Questions, so they are
        // absent from the form's flat list until the collection is entered.
        var collection = new QuestionModel { Name = name, Description = description, Type = "collection" };
        collection.SetNestedQuestions(nested.ToList());
        return collection;
    }

    [Fact]
    public void Expand_turns_a_collection_into_its_introduction_and_drops_empty_ones()
    {
        var form = FormWithCollection();

        _service.ExpandCollectionQuestions(form);

        // vide, having no nested questions, is removed; arbres stays at index 1 as the
        // introduction and keeps both nested questions.
        Assert.Equal(new[] { "site", "arbres", "note" }, form.Questions.Select(q => q.Name));
        Assert.True(_service.IsCollectionIntroduction(form, 1));
        Assert.Equal(2, form.Questions[1].GetNestedQuestions().Count);
    }

    [Fact]
    public void Enter_repeat_and_last_question_follow_the_instances()
    {
        var form = FormWithCollection();
        _service.ExpandCollectionQuestions(form);

        // Entering replaces the introduction at 1 with the first instance and returns the index of
        // its first question.
        Assert.Equal(1, _service.EnterCollection(form, 1));
        Assert.Equal(new[] { "site", "essence", "dhp", "note" }, form.Questions.Select(q => q.Name));
        Assert.Equal("arbres", _service.GetParentCollectionName(form, 2));
        Assert.Equal("Arbres", _service.GetParentCollectionDescription(form, 1));
        // False although dhp is required: the collection question itself was created without
        // Required.
        Assert.False(_service.IsParentCollectionRequired(form, 1));
        Assert.False(_service.IsLastNestedQuestionInCollection(form, 1));
        Assert.True(_service.IsLastNestedQuestionInCollection(form, 2));

        // The answer given to the first instance must not carry over. The repeat at 2 (dhp, the
        // last nested question) inserts a second instance and returns 3, its first index; that
        // instance has empty results and _collectionInstance 1.
        form.Questions[1].Result = "Érable";
        Assert.Equal(3, _service.RepeatCollection(form, 2));

        Assert.Equal(new[] { "site", "essence", "dhp", "essence", "dhp", "note" }, form.Questions.Select(q => q.Name));
        Assert.Null(form.Questions[3].Result);
        Assert.Equal(1, form.Questions[3].GetExtensionValue<int>("_collectionInstance"));
        // The last-question flag moves to the new instance's dhp at 4; index 0, outside any
        // collection, cannot be repeated.
        Assert.False(_service.IsLastNestedQuestionInCollection(form, 2));
        Assert.True(_service.IsLastNestedQuestionInCollection(form, 4));
        Assert.Equal(-1, _service.RepeatCollection(form, 0));
    }

    [Fact]
    public void Skip_moves_past_the_introduction_only()
    {
        var form = FormWithCollection();
        _service.ExpandCollectionQuestions(form);

        // Skipping the introduction at 1 returns 2, which is note in the list site, arbres, note.
        // Index 0 is not an introduction, so both skip and enter give -1 there.
        Assert.Equal(2, _service.SkipCollection(form, 1));
        Assert.Equal(-1, _service.SkipCollection(form, 0));
        Assert.Equal(-1, _service.EnterCollection(form, 0));
    }

    [Fact]
    public void Deleted_instance_gives_back_its_introduction()
    {
        var form = FormWithCollection();
        _service.ExpandCollectionQuestions(form);
        _service.EnterCollection(form, 1);
        // The two questions of instance 0, essence and dhp.
        var instance = form.Questions.GetRange(1, 2);

        var introduction = _service.RecreateIntroductionPage(instance);

        Assert.NotNull(introduction);
        Assert.Equal("collection_introduction", introduction!.Type);
        Assert.Equal("arbres", introduction.Name);
        Assert.Equal("Arbres", introduction.Description);
        var nested = introduction.GetNestedQuestions();
        Assert.Equal(new[] { "essence", "dhp" }, nested.Select(q => q.Name));
        // The rebuilt nested questions lose their collection parent marker, and questions with no
        // parent give no introduction.
        Assert.Null(nested[0].GetExtensionValue<string>("_collectionParent"));
        Assert.Null(_service.RecreateIntroductionPage(new List<QuestionModel> { new() { Name = "x", Type = "text" } }));
    }
}
