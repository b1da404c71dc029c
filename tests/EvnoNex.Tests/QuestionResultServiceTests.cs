/*
 * Checks that the result service turns control events and raw values into each question's Result,
 * and that preprocessing gives each question type its starting answer. Each test builds a
 * QuestionModel, uses Answer to route a MAUI control's event into ProcessResultChange with the
 * control as sender, changes the control as a user would, then reads Result.
 */
using System.Collections.ObjectModel;
using EvnoNex.Models;
using EvnoNex.Services;

namespace EvnoNex.Tests;

public class QuestionResultServiceTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own service.
    /// </summary>
    private readonly QuestionResultService _service = new();

    /// <summary>Wires a control's event to the service, as the question views do through the survey.</summary>
    private void Answer<TArgs>(QuestionModel question, object control, Action<EventHandler<TArgs>> subscribe) where TArgs : EventArgs =>
        subscribe((sender, e) => _service.ProcessResultChange(question, sender!, e));

    [Fact]
    public void Typed_text_and_picked_date_become_the_answer()
    {
        var text = new QuestionModel { Type = "text" };
        var editor = new Editor();
        Answer<TextChangedEventArgs>(text, editor, h => editor.TextChanged += h);
        // Setting Text raises TextChanged, so Result follows the typed text with no other call.
        editor.Text = "Peuplement mixte";

        var date = new QuestionModel { Type = "date" };
        var picker = new DatePicker();
        Answer<DateChangedEventArgs>(date, picker, h => picker.DateSelected += h);
        // Setting Date raises DateSelected, and the expected answer is the date written as
        // year-month-day, "2026-06-01".
        picker.Date = new DateTime(2026, 6, 1);

        Assert.Equal("Peuplement mixte", text.Result);
        Assert.Equal("2026-06-01", date.Result);
    }

    [Fact]
    public void Checked_boxes_add_and_remove_their_label()
    {
        // The choices only name the boxes through the labels built below; the question itself is
        // given no result to start from.
        var question = new QuestionModel { Type = "select_multiple", Choices = new() { "Érable", "Bouleau" } };
        var boxes = question.Choices.Select(choice =>
        {
            // Each box sits in a row beside a Label holding its choice. The box has no text of its
            // own, so the expected "Bouleau" can only come from that label.
            var box = new CheckBox();
            var row = new HorizontalStackLayout();
            row.Add(box);
            row.Add(new Label { Text = choice });
            Answer<CheckedChangedEventArgs>(question, box, h => box.CheckedChanged += h);
            return box;
        }).ToList();

        // Trace: checking Érable gives [Érable], checking Bouleau gives [Érable, Bouleau], and
        // unchecking Érable leaves [Bouleau].
        boxes[0].IsChecked = true;
        boxes[1].IsChecked = true;
        boxes[0].IsChecked = false;

        // The answer is an ObservableCollection<string> of the labels of the checked boxes.
        Assert.Equal(new[] { "Bouleau" }, (ObservableCollection<string>)question.Result!);
    }

    [Fact]
    public void Radio_choice_and_rounded_slider_value_are_kept()
    {
        var choice = new QuestionModel { Type = "select_one" };
        var radio = new RadioButton { Content = "Bouleau" };
        Answer<CheckedChangedEventArgs>(choice, radio, h => radio.CheckedChanged += h);
        radio.IsChecked = true;
        // Unchecking the radio afterwards does not clear the answer: "Bouleau" is still expected.
        radio.IsChecked = false;

        var slider = new QuestionModel { Type = "slider" };
        var control = new Slider { Minimum = -10, Maximum = 10 };
        Answer<ValueChangedEventArgs>(slider, control, h => control.ValueChanged += h);
        // 3.6 is rounded to 4 and kept as a double, hence 4d below.
        control.Value = 3.6;

        Assert.Equal("Bouleau", choice.Result);
        Assert.Equal(4d, slider.Result);
    }

    [Fact]
    public void Location_points_are_averaged()
    {
        var question = new QuestionModel { Type = "location" };
        // The second point has no altitude, and the expected 50 is (100 + 0) / 2, so it enters the
        // mean as zero.
        var points = new List<Coordinates>
        {
            new() { Latitude = 46.0, Longitude = -71.0, Altitude = 100 },
            new() { Latitude = 47.0, Longitude = -72.0 },
        };

        // The point list itself is passed as sender, with no control or event data.
        _service.ProcessResultChange(question, points, EventArgs.Empty);

        var result = Assert.IsType<Coordinates>(question.Result);
        // Each value is the plain mean of the two points: (46 + 47) / 2 = 46.5 and (-71 + -72) / 2
        // = -71.5.
        Assert.Equal(46.5, result.Latitude);
        Assert.Equal(-71.5, result.Longitude);
        Assert.Equal(50, result.Altitude);
        Assert.Equal(2, result.PointCount);
    }

    [Fact]
    public void Preprocessing_gives_each_type_its_starting_answer()
    {
        // A rank question starts with its choices in order and an enumeration with one zero per
        // choice. A commercial_stem question starts with a single entry, an answer already present
        // is left as it is, and a collection question stays null.
        var questions = new[]
        {
            new QuestionModel { Type = "rank", Choices = new() { "A", "B" } },
            new QuestionModel { Type = "slider", Choices = new() { "-10", "20" } },
            new QuestionModel { Type = "enumeration", Choices = new() { "A", "B", "C" } },
            new QuestionModel { Type = "commercial_stem" },
            new QuestionModel { Type = "text", Result = "kept" },
            new QuestionModel { Type = "collection" },
        };

        foreach (var question in questions)
            _service.PreprocessQuestion(question);

        Assert.Equal(new[] { "A", "B" }, (ObservableCollection<string>)questions[0].Result!);
        // 5 matches the midpoint (-10 + 20) / 2 of the two bounds given as the slider's choices.
        Assert.Equal(5, questions[1].Result);
        Assert.Equal(new[] { 0, 0, 0 }, (ObservableCollection<int>)questions[2].Result!);
        Assert.Single((List<CommercialStemEntry>)questions[3].Result!);
        Assert.Equal("kept", questions[4].Result);
        Assert.Null(questions[5].Result);
    }
}
