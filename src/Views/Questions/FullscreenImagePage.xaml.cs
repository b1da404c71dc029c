/*
 * Shows a single image full screen, taking its file path and an optional question index from Shell
 * navigation query parameters. The page shares the SurveyViewModel passed to its constructor.
 * Tapping the close button or the image both return to the previous page through NavigateBack,
 * which sends that model's current question index back along with flags for cleanup and backup
 * loading.
 */
using EvnoNex.ViewModels;

namespace EvnoNex.Views.Questions;

public partial class FullscreenImagePage : ContentPage, IQueryAttributable
{
  private const string IMAGE_PATH_KEY = "imagePath";
  private const string QUESTION_INDEX_KEY = "questionIndex";
  private int? _questionIndex;

  public FullscreenImagePage(SurveyViewModel viewModel)
  {
    InitializeComponent();
    BindingContext = viewModel;
  }

  public void ApplyQueryAttributes(IDictionary<string, object> query)
  {
    if (query.TryGetValue(IMAGE_PATH_KEY, out var imagePathValue))
    {
      if (imagePathValue is string imagePath && !string.IsNullOrWhiteSpace(imagePath))
      {
        // The image source is set on the main thread because it updates a UI control. The path is
        // URL-decoded first, so "%20" in the query value becomes a space in the file path.
        MainThread.BeginInvokeOnMainThread(() =>
        {
          // WICHTIG: URL-Decodierung durchführen
          var decodedPath = Uri.UnescapeDataString(imagePath);

          // If the decoded path does not exist, a bundled placeholder image is shown instead.
          if (File.Exists(decodedPath))
          {
            FullscreenImage.Source = ImageSource.FromFile(decodedPath);
          }
          else
          {
            // Fallback für nicht existierende Dateien
            FullscreenImage.Source = ImageSource.FromFile("broken_76dp_000000_image.png");
          }
        });
      }
    }

    // Question Index verarbeiten (falls vorhanden)
    if (query.TryGetValue(QUESTION_INDEX_KEY, out var questionIndexValue))
    {
      // The index is stored only if the value is a non-blank string that parses as an int;
      // otherwise any earlier value is kept.
      if (questionIndexValue is string indexString &&
          !string.IsNullOrWhiteSpace(indexString) &&
          int.TryParse(indexString, out int index))
      {
        _questionIndex = index;
      }
    }
  }

  private async void OnCloseButtonClicked(object sender, EventArgs e)
  {
    // Zurück zur vorherigen Seite
    await NavigateBack();
  }

  private async void OnImageTapped(object sender, EventArgs e)
  {
    // Tap auf das Bild schließt die Ansicht
    await NavigateBack();
  }

  private async Task NavigateBack()
  {
    var vm = (SurveyViewModel)BindingContext; // Bestehendes SurveyViewModel nutzen
    // ".." pops back one level, and every value passed back is a string, for example "False" and
    // "3".
    await Shell.Current.GoToAsync("..",
        new Dictionary<string, object>
        {
                    { "cleanup", "False" },
                    { QUESTION_INDEX_KEY, vm.CurrentQuestionIndex.ToString() },
                    { "LoadBackup", "True" }, // Lade Backup beim Zurückkehren
        });
  }
}
