/*
 * Builds, in code, the item templates for a page that edits a form's questions, and passes page
 * appearance and edit clicks to an EditFormViewModel that must be the page's BindingContext. Each
 * question shows its description, an edit button tied to the view model's CanEditForm, and either
 * a "no image" label or a horizontal strip of result images. Resources are looked up on the page
 * first, then on the application. Two nested loader classes hold a page reference and build
 * template content from it.
 */
using EvnoNex.Models;
using EvnoNex.Resources.Localization;
using EvnoNex.ViewModels;

namespace EvnoNex.Views;

public partial class EditFormPage : ContentPage
{
	public EditFormPage()
	{
		InitializeComponent();
	}

	private DataTemplate CreateQuestionTemplate()
	{
		return new DataTemplate(() =>
		{
			var layout = new Grid
			{
				Margin = new Thickness(0, 5, 0, 5),
				RowDefinitions =
				{
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Star)
				},
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				}
			};

			var titleLabel = new Label
			{
				VerticalOptions = LayoutOptions.Center,
				Style = FindResource("EditQuestionFormTitle") as Style,
				LineBreakMode = LineBreakMode.WordWrap
			};
			titleLabel.SetBinding(Label.TextProperty, new Binding(nameof(QuestionModel.Description)));
			layout.Add(titleLabel, 0, 0);

			var editButton = new Button
			{
				Style = FindResource("EditBtn") as Style,
				HeightRequest = 50,
				WidthRequest = 50
			};
			// Inside the template the button's BindingContext is the question, so the relative
			// source walks up to the nearest ancestor whose context is an EditFormViewModel; when
			// editing is not allowed the button is both disabled and hidden.
			editButton.SetBinding(VisualElement.IsEnabledProperty, new Binding(nameof(EditFormViewModel.CanEditForm),
				source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(EditFormViewModel))));
			editButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(EditFormViewModel.CanEditForm),
				source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(EditFormViewModel))));
			editButton.Clicked += EditBtnClicked;
			layout.Add(editButton, 1, 0);

			var resultGrid = new Grid();

			var noImageLabel = new Label
			{
				Text = AppResources.NoImage,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center,
				Style = FindResource("BodyLabelStyle") as Style,
				FontAttributes = FontAttributes.Italic,
				Margin = new Thickness(0, 10, 0, 0)
			};
			// Result drives both this label and the image strip below, through converters named as
			// opposites.
			noImageLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(QuestionModel.Result),
				converter: FindResource("IsNullOrEmptyCollectionConverter") as IValueConverter));
			resultGrid.Add(noImageLabel);

			var resultView = new CollectionView
			{
				ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal),
				ItemTemplate = CreateResultItemTemplate()
			};
			resultView.SetBinding(ItemsView.ItemsSourceProperty, new Binding(nameof(QuestionModel.Result)));
			resultView.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(QuestionModel.Result),
				converter: FindResource("IsNotNullOrEmptyCollectionConverter") as IValueConverter));
			resultGrid.Add(resultView);

			layout.Add(resultGrid, 0, 1);
			// The result row spans both columns, so images sit under the title and the button.
			Grid.SetColumnSpan(resultGrid, 2);

			return new Border
			{
				Margin = new Thickness(0),
				Style = FindResource("BorderSummary") as Style,
				Content = layout
			};
		});
	}

	/// <summary>
	/// A page resource wins over an application resource with the same key; a missing key gives
	/// null, which the casts at the call sites pass on as a null style, converter or template.
	/// </summary>
	private object FindResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;

		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;

		return null;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// The returned task is discarded, so its exceptions are not observed here.
		_ = ((EditFormViewModel)BindingContext).OnAppearing();
	}

	private async void EditBtnClicked(object? sender, EventArgs e)
	{
		// The sender's BindingContext is the QuestionModel item, not the page's view model; clicks
		// from any other sender are ignored.
		if (sender is Button { BindingContext: QuestionModel question })
			await ((EditFormViewModel)BindingContext).EditAnswer(question);
	}

	/// <summary>One photo of an image answer.</summary>
	private DataTemplate CreateResultItemTemplate()
	{
		return new DataTemplate(() =>
		{
			var image = new Image { WidthRequest = 100, HeightRequest = 100, Margin = new Thickness(0, 10, 10, 0) };
			// The "." path binds the whole item, one element of Result, through the converter.
			image.SetBinding(Image.SourceProperty, new Binding(".", converter: FindResource("FilePathToImageSourceConverter") as IValueConverter));
			return image;
		});
	}

	private sealed class ImageTemplateLoader
	{
		internal EditFormPage? root;

		/// <summary>
		/// root must be set before this runs; each call builds a new question template and returns
		/// its content.
		/// </summary>
		internal object LoadDataTemplate() => root!.CreateQuestionTemplate().CreateContent()!;
	}

	/// <summary>A group of questions: the form's own, or one instance of a collection under its description.</summary>
	private sealed class QuestionGroupTemplateLoader
	{
		internal EditFormPage? root;

		internal object LoadDataTemplate()
		{
			var header = new Label { Style = root!.FindResource("EditQuestionFormTitle") as Style, Margin = new Thickness(0, 10, 0, 0) };
			header.SetBinding(Label.TextProperty, new Binding(nameof(EditFormViewModel.QuestionGroupItem.CollectionDescription)));
			// The header shows only for groups that are collections.
			header.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(EditFormViewModel.QuestionGroupItem.IsCollection)));

			var questions = new CollectionView { ItemTemplate = (DataTemplate)root.FindResource("QuestionTemplateSelector") };
			questions.SetBinding(ItemsView.ItemsSourceProperty, new Binding(nameof(EditFormViewModel.QuestionGroupItem.Questions)));

			var layout = new VerticalStackLayout();
			layout.Add(header);
			layout.Add(questions);
			return layout;
		}
	}
}
