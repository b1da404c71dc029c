/*
 * Turns control events into stored answers on a QuestionModel and seeds default answers before a
 * question is shown. A lazily built static table maps each question type string to a handler.
 * ProcessResultChange looks up question.Type in that table and runs the match, which casts the
 * sender and event args to the control and event it expects. PreprocessQuestion fills Result only
 * while it is still null, after parsing the type name into QuestionType. The checkbox and
 * enumeration handlers find which answer slot to change by reading the layout around the sending
 * control, and Result holds a different shape per type: string, collection, Coordinates, number or
 * entry list.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using EvnoNex.Models;
using EvnoNex.Resources.Enums;

namespace EvnoNex.Services
{
    /// <summary>
    /// Service responsible for handling question results and input processing.
    /// </summary>
    public class QuestionResultService : Interfaces.IQuestionResultService
    {
        /// <summary>
        /// Date format used for initial date results.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-MM-dd";

        /// <summary>
        /// Dictionary of question type handlers.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Action<QuestionModel, object, EventArgs>>> _resultChangeHandlers = new(() =>
            new Dictionary<string, Action<QuestionModel, object, EventArgs>>
            {
                {
                    QuestionType.SelectOne.ToStringValue(),
                    (question, sender, e) => HandleRadioButtonChange(question, (RadioButton)sender, (CheckedChangedEventArgs)e)
                },
                {
                    QuestionType.SelectMultiple.ToStringValue(),
                    (question, sender, e) => HandleCheckBoxChange(question, (CheckBox)sender, (CheckedChangedEventArgs)e)
                },
                {
                    QuestionType.Text.ToStringValue(),
                    (question, sender, e) => question.Result = ((TextChangedEventArgs)e).NewTextValue
                },
                {
                    QuestionType.Decimal.ToStringValue(),
                    (question, sender, e) => question.Result = ((TextChangedEventArgs)e).NewTextValue
                },
                {
                    QuestionType.Integer.ToStringValue(),
                    (question, sender, e) => question.Result = ((TextChangedEventArgs)e).NewTextValue
                },
                {
                    QuestionType.Date.ToStringValue(),
                    (question, sender, e) => question.Result = ((DateChangedEventArgs)e).NewDate.ToString(DATE_FORMAT)
                },
                {
                    QuestionType.Barcode.ToStringValue(),
                    (question, sender, e) => question.Result = new ObservableCollection<string> { ((TextChangedEventArgs)e).NewTextValue }
                },
                {
                    QuestionType.Location.ToStringValue(),
                    (question, sender, e) =>
                    {
                        // A list of readings is averaged into one answer while each reading is
                        // kept as a point; latitudes 10 and 12 give 11, and a missing altitude
                        // counts as 0 in the average, so 100 and null give 50 while that point
                        // keeps null. An empty list, or a sender of any other kind, leaves Result
                        // unchanged.
                        if (sender is List<Coordinates> coordinatesList && coordinatesList.Count > 0)
                        {
                            var avgLatitude = coordinatesList.Average(c => c.Latitude);
                            var avgLongitude = coordinatesList.Average(c => c.Longitude);
                            var avgAltitude = coordinatesList.Average(c => c.Altitude ?? 0);
                            var points = coordinatesList.Select(c => new CoordinatePoint
                            {
                                Latitude = c.Latitude,
                                Longitude = c.Longitude,
                                Altitude = c.Altitude
                            }).ToList();

                            question.Result = new Coordinates
                            {
                                Latitude = avgLatitude,
                                Longitude = avgLongitude,
                                Altitude = avgAltitude,
                                Points = points
                            };
                        }
                        else if (sender is Coordinates coordinates)
                        {
                            // A single reading is copied with no points.
                            question.Result = new Coordinates
                            {
                                Latitude = coordinates.Latitude,
                                Longitude = coordinates.Longitude,
                                Altitude = coordinates.Altitude,
                                Points = null
                            };
                        }
                    }
                },
                {
                    QuestionType.Slider.ToStringValue(),
                    (question, sender, e) =>
                    {
                        // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5
                        // becomes 4.
                        var newValue = Math.Round(((ValueChangedEventArgs)e).NewValue);
                        // Both branches convert to double, so the answer is a boxed double;
                        // rounding -0.4 yields negative zero, which equals 0 and is replaced by
                        // positive zero here.
                        question.Result = newValue == 0 ? 0 : newValue;
                    }
                },
                {
                    QuestionType.Enumeration.ToStringValue(),
                    (question, sender, e) => HandleEnumerationValueChange(question, (Entry)sender, (TextChangedEventArgs)e)
                }
            });

        /// <summary>
        /// Processes changes to question result values.
        /// </summary>
        /// <param name="question">The question model to update.</param>
        /// <param name="sender">The sender of the change event.</param>
        /// <param name="eventArgs">Event arguments containing change details.</param>
        public void ProcessResultChange(QuestionModel question, object sender, EventArgs eventArgs)
        {
            // A null question is ignored, and a type with no handler is skipped without any
            // message.
            if (question == null) return;

            if (_resultChangeHandlers.Value.TryGetValue(question.Type, out var handler))
            {
                handler(question, sender, eventArgs);
            }
        }

        /// <summary>
        /// Preprocesses a question based on its type to set initial values.
        /// </summary>
        public void PreprocessQuestion(QuestionModel question)
        {
            // An answer that already exists is kept, so running this again never overwrites it.
            if (question.Result != null)
                return;

            // Underscores are removed and case is ignored, so "select_one" parses as SelectOne; an
            // unparsable type is logged and left with a null Result.
            if (!Enum.TryParse<QuestionType>(question.Type.Replace("_", ""), true, out var questionType))
            {
                Console.WriteLine($"Unknown question type: {question.Type}");
                return;
            }

            switch (questionType)
            {
                case QuestionType.Date:
                    // Uses the device's local date in the same format the date handler writes.
                    question.Result = DateTime.Now.ToString(DATE_FORMAT);
                    break;

                case QuestionType.Rank:
                    // The starting order is the order of the choices; copying them into a new
                    // collection means later reordering of the answer leaves Choices as it was.
                    question.Result = new ObservableCollection<string>(question.Choices ?? new List<string>());
                    break;

                case QuestionType.Image:
                    question.Result = new ObservableCollection<string>();
                    break;

                case QuestionType.Barcode:
                    // Starts with one empty slot, the same one-element shape the barcode handler
                    // writes.
                    question.Result = new ObservableCollection<string> { "" };
                    break;

                case QuestionType.SelectMultiple:
                    question.Result = new ObservableCollection<string>();
                    break;

                case QuestionType.Location:
                    question.Result = new Coordinates
                    {
                        Latitude = 0,
                        Longitude = 0,
                        Altitude = 0
                    };
                    break;

                case QuestionType.Enumeration:
                    var numberOfChoices = question.Choices?.Count ?? 0;
                    // One zero per choice, so three choices give [0, 0, 0]; with no choices the
                    // collection is empty and every later edit falls outside its range and is
                    // ignored.
                    question.Result = new ObservableCollection<int>(Enumerable.Repeat(0, numberOfChoices));
                    break;

                case QuestionType.Slider:
                    // With no choices the slider answer stays null.
                    if (question.Choices != null && question.Choices.Count > 0)
                    {
                        try
                        {
                            var values = question.Choices.Select(int.Parse).ToList();
                            // Uses the midpoint of the lowest and highest choice regardless of
                            // their order; "0" and "10" give 5, and integer division truncates, so
                            // "1" and "4" give 2. Any choice that is not an integer throws, and
                            // the answer falls back to 0.
                            var average = (values.Max() + values.Min()) / 2;
                            question.Result = average;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error parsing slider choices: {ex.Message}");
                            question.Result = 0;
                        }
                    }
                    break;

                case QuestionType.CommercialStem:
                    // Starts with one blank entry.
                    question.Result = new List<CommercialStemEntry> { new() };
                    break;
            }
        }

        private static void HandleRadioButtonChange(QuestionModel question, RadioButton sender, CheckedChangedEventArgs e)
        {
            // Only the button becoming checked writes; the unchecked event from the button that
            // was selected before is ignored, so it never clears the new answer.
            if (e.Value)
            {
                question.Result = sender.Content.ToString();
            }
        }

        private static void HandleCheckBoxChange(QuestionModel question, CheckBox sender, CheckedChangedEventArgs e)
        {
            if (question?.Choices == null) return;

            // The checkbox's answer key is the text of the first Label in its parent
            // HorizontalStackLayout; with any other parent, or no label, the event is ignored.
            var parentStack = sender.Parent as HorizontalStackLayout;
            var label = parentStack?.Children.OfType<Label>().FirstOrDefault();
            if (label == null)
                return;

            var key = label.Text;
            // The collection is assigned back so that, when a new one is created, later events add
            // to that same instance.
            var results = question.Result as ObservableCollection<string> ?? new ObservableCollection<string>();
            question.Result = results;

            // Checking adds the key only once, and unchecking removes it.
            if (e.Value && !results.Contains(key))
                results.Add(key);
            else if (!e.Value)
                results.Remove(key);
        }

        private static void HandleEnumerationValueChange(QuestionModel question, Entry sender, TextChangedEventArgs e)
        {
            // Any other answer shape is replaced by zeros sized to the choices before the edit is
            // applied.
            if (question.Result is not ObservableCollection<int> results)
            {
                question.Result = new ObservableCollection<int>(Enumerable.Repeat(0, question?.Choices?.Count ?? 0));
                results = (ObservableCollection<int>)question.Result;
            }

            var index = GetEnumerationEntryIndex(sender);
            if (index >= 0 && index < results.Count)
            {
                // Parsed with invariant culture; negatives are clamped, so "-3" stores 0, and text
                // that is not an integer, including an empty box, also stores 0.
                if (int.TryParse(e.NewTextValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
                {
                    results[index] = Math.Max(0, result);
                }
                else
                {
                    results[index] = 0;
                }
            }
        }

        internal static int GetEnumerationEntryIndex(Entry entry)
        {
            // Walks up the parents to the nearest CollectionView and returns the position of the
            // entry's BindingContext in its ItemsSource; the result is -1 when no CollectionView
            // is found, the source is not an IList or the item is missing, and equal items resolve
            // to the first one.
            var parent = entry.Parent;
            CollectionView? collectionView = null;
            while (parent != null)
            {
                if (parent is CollectionView cv)
                {
                    collectionView = cv;
                    break;
                }
                parent = parent.Parent;
            }
            return collectionView != null
                ? (collectionView.ItemsSource as System.Collections.IList)?.IndexOf(entry.BindingContext) ?? -1
                : -1;
        }
    }
}
