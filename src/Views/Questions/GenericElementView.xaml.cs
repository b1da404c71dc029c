/*
 * Shows a question element's name, description and type in three labels, filled once from the
 * constructor.
 */
using EvnoNex.Models;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.Questions;

public partial class GenericElementView : ContentView
{
  private readonly SurveyViewModel _viewModel;
  private readonly QuestionModel _element;

  public GenericElementView(SurveyViewModel viewModel, QuestionModel element)
  {
    InitializeComponent();

    _viewModel = viewModel;
    _element = element;

    LoadContent();
  }

  private void LoadContent()
  {
    // A null name or description shows as empty text.
    TitleLabel.Text = _element.Name ?? string.Empty;
    DescriptionLabel.Text = _element.Description ?? string.Empty;
    // The type label is hidden when Type is null or empty, so a bare "Element Type: " never
    // appears.
    TypeInfoLabel.Text = "Element Type: " + _element.Type;

    // Only show type info if it exists
    TypeInfoLabel.IsVisible = !string.IsNullOrEmpty(_element.Type);
  }
}
