/*
 * These tests drive a survey through SurveyApp as a user would. Each test awaits Start with a JSON
 * form definition, then sets values on the named controls of each question view. It moves with
 * Next, Back or the view model's commands, and then asserts on the view model, the form returned
 * by Finish, the shell's current page and the saved backup settings. Bindings do not run here, so
 * where a control depends on one, the test assigns the bound value itself.
 */
using System.Collections;
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Media;
using EvnoNex.Models;
using EvnoNex.Resources.Constant;
using EvnoNex.Resources.Localization;
using EvnoNex.Views;
using EvnoNex.Views.Fragments;
using EvnoNex.Views.Questions;

namespace EvnoNex.Tests;

public class SurveyTests
{
    /// <summary>
    /// One question of each type. The first is a required identifier with imageId 5, which the
    /// image test relies on. The last type has no dedicated view in the first test.
    /// </summary>
    private const string Inventaire = """
        { "title": "Inventaire", "id": "7", "questions": [
          { "name": "placette", "type": "text", "required": true, "identifier": true, "imageId": 5 },
          { "name": "tiges", "type": "integer", "required": true },
          { "name": "pente", "type": "decimal" },
          { "name": "date", "type": "date" },
          { "name": "peuplement", "type": "select_one", "required": true, "choices": ["Feuillu", "Mixte", "Résineux"] },
          { "name": "usages", "type": "select_multiple", "choices": ["Bois", "Sucre", "Faune"] },
          { "name": "priorites", "type": "rank", "choices": ["A", "B", "C"] },
          { "name": "especes", "type": "enumeration", "choices": ["Érable", "Bouleau"] },
          { "name": "drainage", "type": "slider", "choices": ["0", "10"] },
          { "name": "signature", "type": "signature" } ] }
        """;

    /// <summary>
    /// Two collections sit between plain text questions. The first holds a required question, so an
    /// empty instance is refused; the second is skipped in the collection test.
    /// </summary>
    private const string Arbres = """
        { "title": "Arbres", "questions": [
          { "name": "placette", "type": "text", "identifier": true },
          { "name": "arbres", "type": "collection", "description": "Arbres", "questions": [ { "name": "essence", "type": "text", "required": true } ] },
          { "name": "gaules", "type": "collection", "description": "Gaules", "questions": [ { "name": "nombre", "type": "integer" } ] },
          { "name": "fin", "type": "text" } ] }
        """;

    [Fact]
    public async Task Each_question_view_answers_into_the_filled_form_saved_at_the_end()
    {
        // Answers all ten questions in order, then finishes and checks every stored result.
        var app = new SurveyApp();
        await app.Start(Inventaire);

        // The trailing newline is dropped: the stored result is "P/12" in the assertion below.
        app.View<TextQuestion>().FindByName<Editor>("TextEditor").Text = "P/12\n"; // ended with the enter key
        app.Next();
        app.View<IntegerQuestion>().FindByName<Entry>("TextEntryInteger").Text = "24";
        app.Next();
        app.View<DecimalQuestion>().FindByName<Entry>("TextEntryDecimal").Text = "3.5";
        app.Next();
        app.View<DateQuestion>().FindByName<DatePicker>("DatePickerControl").Date = new DateTime(2024, 6, 1);
        app.Next();
        // Index 1 of Feuillu, Mixte, Résineux gives "Mixte".
        app.View<SelectOneQuestion>().ChoiceItems[1].IsChecked = true; // what the radio button's two-way binding does
        app.Next();
        var usages = app.View<SelectMultipleQuestion>().ChoiceItems;
        // Indices 0 and 2 give "Bois" and "Faune".
        usages[0].IsChecked = usages[2].IsChecked = true;
        app.Next();

        var ranks = app.View<RankQuestion>().Find<CollectionView>().Single();
        ranks.ItemsSource = (IEnumerable)app.Vm.CurrentQuestion!.Result!; // what its ItemsSource binding gives
        // Dragging the last item "C" onto the first item moves it to the front, so A, B, C becomes
        // C, A, B.
        var dragged = ranks.Find<Border>().Last().GestureRecognizers.OfType<DragGestureRecognizer>().Single().SendDragStarting();
        ranks.Find<Border>().First().GestureRecognizers.OfType<DropGestureRecognizer>().Single().SendDrop(dragged);
        app.Next();
        await Task.Delay(50); // the view writes the stored counts into its entries shortly after it is shown

        var counts = app.View<EnumerationQuestion>().Find<CollectionView>().Single();
        counts.ItemsSource = app.Vm.CurrentQuestion!.Choices;
        counts.Find<Entry>().First().Text = "3";
        // The refused value leaves the first count at 3.
        counts.Find<Entry>().First().Text = "10000"; // out of range: refused
        var plus = counts.Find<Button>().Where(b => b.Text == "+").Last();
        // Two clicks on the last "+" give the second choice a count of 2, so the expected counts
        // are 3 and 2.
        plus.SendClicked();
        plus.SendClicked();
        app.Next();
        // The stored result is 7, so the slider value is kept as an integer.
        app.View<SliderQuestion>().FindByName<Slider>("SliderFromQuestion").Value = 7.4;
        app.Next();

        // The signature question gets this view, and on the last question the next button reads
        // Finish.
        app.View<InvalidQuestion>();
        Assert.Equal(AppResources.Finish, app.Vm.NextBtnTxt);
        var form = await app.Finish("Inventaire");
        // The identifier "P/12" appears as "P_12" in the file name.
        Assert.Contains("EvnoNex_ID-P_12-TYPE-Inventaire-DATE-", form.FileName);
        Assert.NotNull(form.CreatedTime);
        Assert.Equal(new object?[] { "P/12", "24", "3.5", "2024-06-01", "Mixte" }, form.Questions.Take(5).Select(q => q.Result));
        Assert.Equal(new[] { "Bois", "Faune" }, (ObservableCollection<string>)form.Questions[5].Result!);
        Assert.Equal(new[] { "C", "A", "B" }, (ObservableCollection<string>)form.Questions[6].Result!);
        Assert.Equal(new[] { 3, 2 }, (ObservableCollection<int>)form.Questions[7].Result!);
        Assert.Equal(7, form.Questions[8].Result);
        Assert.IsType<SummaryPage>(app.Shell.CurrentPage);
        // Finishing clears the backup flag and leaves no backup file.
        Assert.False(AppSettings.SavedBackup);
        Assert.False(File.Exists(Path.Combine(DirectoryConst.AppDataDirectory, "FormBackup.json")));
    }

    [Fact]
    public async Task Empty_required_and_invalid_answers_are_refused_with_their_message_and_back_keeps_answers()
    {
        var app = new SurveyApp();
        await app.Start(Inventaire);
        // On the first question there is no back text.
        Assert.Equal(string.Empty, app.Vm.BackBtnTxt);

        // Next on an empty required question keeps the user there and sets the empty-text message.
        app.Next();
        Assert.True(app.Vm.AnswerInvalid);
        Assert.Equal(AppResources.ValidationErrorTextEmpty, app.Vm.ValidationMessage);
        app.View<TextQuestion>().FindByName<Editor>("TextEditor").Text = "P3";
        app.Next();
        Assert.False(app.Vm.AnswerInvalid);
        Assert.Equal(AppResources.Back, app.Vm.BackBtnTxt);

        var integer = app.View<IntegerQuestion>().FindByName<Entry>("TextEntryInteger");
        // A non-numeric integer is refused with its own message rather than the empty one.
        integer.Text = "12a";
        app.Next();
        Assert.Equal(AppResources.ValidationErrorIntegerInvalid, app.Vm.ValidationMessage);
        integer.Text = "12";
        app.Next();
        app.View<DecimalQuestion>();

        // Going back restores the entry from the stored answer.
        app.Back();
        Assert.Equal("12", app.View<IntegerQuestion>().FindByName<Entry>("TextEntryInteger").Text);
        app.Back();
        Assert.Equal("P3", app.Vm.CurrentQuestion!.Result);
        // Back on the first of ten questions, progress is 0.1.
        Assert.Equal(0.1, app.Vm.Progress, 3);
    }

    [Fact]
    public async Task A_collection_is_entered_repeated_and_skipped_and_the_finished_form_summarised()
    {
        var app = new SurveyApp();
        await app.Start(Arbres);
        app.View<TextQuestion>().FindByName<Editor>("TextEditor").Text = "C1";
        app.Next();

        // After the first text question, the collection opens with an introduction view that
        // offers Skip.
        app.View<CollectionIntroductionQuestion>();
        Assert.True(app.Vm.ShowSkipButton);
        app.Next();
        Assert.True(app.Vm.IsInCollection);
        Assert.Equal("Arbres", app.Vm.CollectionDescription);
        Assert.True(app.Vm.ShowRepeatButton);
        // Repeating with the required "essence" still empty is refused.
        app.Vm.RepeatCollectionCommand.Execute(null);
        Assert.Equal(AppResources.ValidationErrorTextEmpty, app.Vm.ValidationMessage);

        app.View<TextQuestion>().FindByName<Editor>("TextEditor").Text = "ERS";
        // Once "ERS" is entered, repeating starts a second instance, which gets "BOJ".
        app.Vm.RepeatCollectionCommand.Execute(null);
        app.View<TextQuestion>().FindByName<Editor>("TextEditor").Text = "BOJ";
        // Next on the last question of the instance leaves the collection and reaches the next
        // introduction.
        app.Next();

        app.View<CollectionIntroductionQuestion>();
        // Skipping jumps past the whole "gaules" collection to "fin".
        await app.Vm.SkipCollectionCommand.ExecuteAsync(null);
        Assert.Equal("fin", app.Vm.CurrentQuestion!.Name);

        var form = await app.Finish("Arbres");
        var trees = form.Questions.Where(q => q.Name == "essence").ToList();
        Assert.Equal(new object?[] { "ERS", "BOJ" }, trees.Select(q => q.Result));
        // Each repeated answer carries its instance number, counted from 0.
        Assert.Equal(new[] { 0, 1 }, trees.Select(q => q.GetExtensionValue<int>("_collectionInstance")));
        // The skipped collection remains in the form only as its introduction entry.
        Assert.Equal("collection_introduction", form.Questions.Single(q => q.Name == "gaules").Type);

        var summary = Assert.IsType<SummaryPage>(app.Shell.CurrentPage);
        // The summary's items are built here, so each Border gets its question as BindingContext.
        SurveyApp.BindItems(summary);
        // The summary lists only answered questions, one per instance, and leaves out the skipped
        // "gaules" entry.
        Assert.Equal(new[] { "placette", "essence", "essence", "fin" }, summary.Find<Border>().Select(b => ((QuestionModel)b.BindingContext!).Name));
    }

    [Fact]
    public async Task Leaving_writes_the_backup_that_continuing_reads_back()
    {
        var first = new SurveyApp();
        await first.Start(Inventaire);
        first.View<TextQuestion>().FindByName<Editor>("TextEditor").Text = "P9";
        first.Next();
        first.View<IntegerQuestion>().FindByName<Entry>("TextEntryInteger").Text = "5";
        // The integer "5" was typed but never confirmed with Next, yet it still reaches the
        // backup.
        first.Page.SendBackButtonPressed();
        // Leaving closes the survey page and records the backup under the form's title.
        Assert.Null(first.Shell.CurrentPage);
        Assert.True(AppSettings.SavedBackup);
        Assert.Equal("Inventaire", AppSettings.BackedFormName);

        var app = new SurveyApp();
        // Continuing resumes at the integer question with the unconfirmed "5".
        await app.Start(Inventaire, continueBackup: true);
        Assert.Equal("5", app.View<IntegerQuestion>().FindByName<Entry>("TextEntryInteger").Text);
        app.Back();
        Assert.Equal("P9", app.View<TextQuestion>().FindByName<Editor>("TextEditor").Text);
    }

    [Fact]
    public async Task Text_is_dictated_and_the_question_image_is_shown()
    {
        // The file name matches imageId 5 of the first question; its single byte is only there so
        // the file exists.
        Directory.CreateDirectory(DirectoryConst.QuestionImagesDirectory);
        File.WriteAllBytes(Path.Combine(DirectoryConst.QuestionImagesDirectory, "5.jpg"), new byte[] { 1 });
        var app = new SurveyApp();
        await app.Start(Inventaire);
        var text = app.View<TextQuestion>();

        var image = text.Find<QuestionImageView>().Single();
        image.BindingContext = app.Vm.CurrentQuestion; // what its {Binding CurrentQuestion} gives
        Assert.True(image.IsVisible);
        Assert.EndsWith("5.jpg", ((FileImageSource)image.Find<Image>().Single().Source!).File);

        text.FindByName<Editor>("TextEditor").Text = "Note";
        // The voice button starts listening. Only the completed result is appended, after a space,
        // to the typed text, and the partial "sapin" is not kept.
        text.FindByName<Button>("VoiceButton").SendClicked();
        SpeechToText.Default.SendRecognitionResultUpdated("sapin");
        SpeechToText.Default.SendRecognitionResultCompleted(new SpeechToTextResult("sapin baumier", null));
        Assert.Equal("Note sapin baumier", app.Vm.CurrentQuestion!.Result);
        // Completion ends listening.
        Assert.False(SpeechToText.Default.IsListening);

        app.Next();
        image = app.View<IntegerQuestion>().Find<QuestionImageView>().Single();
        image.BindingContext = app.Vm.CurrentQuestion;
        // The integer question has no imageId, so its image view stays hidden.
        Assert.False(image.IsVisible);
    }
}
