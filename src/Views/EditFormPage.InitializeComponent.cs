/*
 * Builds the edit-form page in code, binding a header card and question-group list to
 * EditFormViewModel.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using EvnoNex.Resources.Localization;
using EvnoNex.Resources.Templates;
using EvnoNex.ViewModels;

namespace EvnoNex.Views
{
	public partial class EditFormPage : ContentPage
	{
		private void InitializeComponent()
		{
			var resources = new ResourceDictionary();

			var stringTemplate = new DataTemplate();
			var stringTemplateLoader = new StringTemplateLoader();
			stringTemplateLoader.root = this;
			stringTemplate.LoadTemplate = stringTemplateLoader.LoadDataTemplate;
			resources.Add("StringTemplate", stringTemplate);

			var imageTemplate = new DataTemplate();
			var imageTemplateLoader = new ImageTemplateLoader();
			imageTemplateLoader.root = this;
			imageTemplate.LoadTemplate = imageTemplateLoader.LoadDataTemplate;
			resources.Add("ImageTemplate", imageTemplate);

			var questionTemplateSelector = new QuestionTemplateSelector { StringTemplate = stringTemplate, ImageTemplate = imageTemplate };
			resources.Add("QuestionTemplateSelector", questionTemplateSelector);
			Resources = resources;

			Shell.SetTabBarIsVisible(this, false);
			SetBinding(TitleProperty, new Binding("Form.Title"));
			this.SetAppThemeColor(BackgroundColorProperty, (Color)GetResource("Gray100"), (Color)GetResource("Dark_Secondary"));
			BindingContext = new EditFormViewModel();

			var backButtonBehavior = new BackButtonBehavior();
			backButtonBehavior.SetBinding(BackButtonBehavior.CommandProperty, new Binding("BackCommand"));
			Shell.SetBackButtonBehavior(this, backButtonBehavior);

			var loadingIndicator = new ActivityIndicator();
			loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsLoading"));

			// Form id
			var idGrid = new Grid();
			idGrid.SetBinding(BindingContextProperty, new Binding("Form"));
			Grid.SetRow(idGrid, 0);
			idGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			var idLabel = new Label { Style = (Style)GetResource("EditReviewFormTitle") };
			Grid.SetColumn(idLabel, 0);
			idLabel.SetBinding(Label.TextProperty, new Binding("Id"));
			idGrid.Children.Add(idLabel);

			// Form title
			var titleGrid = new Grid();
			Grid.SetRow(titleGrid, 1);
			titleGrid.SetBinding(BindingContextProperty, new Binding("Form"));
			titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var titleImage = new Image
			{
				WidthRequest = 20,
				HeightRequest = 20,
				Source = ImageSource.FromFile("note_alt_24dp_666666_fill0_wght400_grad0_opsz24.png")
			};
			Grid.SetColumn(titleImage, 0);
			titleGrid.Children.Add(titleImage);
			var titleLabel = new Label { FontAttributes = FontAttributes.Bold, Style = (Style)GetResource("EditReviewFormInfo") };
			Grid.SetColumn(titleLabel, 1);
			titleLabel.SetBinding(Label.TextProperty, new Binding("Title"));
			titleGrid.Children.Add(titleLabel);

			// Times
			var timesGrid = new Grid();
			Grid.SetRow(timesGrid, 2);
			timesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			timesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			timesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			timesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			timesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			timesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var clockImage = new Image
			{
				Source = ImageSource.FromFile("nest_clock_farsight_analog_24dp_666666_fill0_wght400_grad0_opsz24.png"),
				WidthRequest = 20,
				HeightRequest = 20
			};
			Grid.SetRow(clockImage, 0);
			Grid.SetColumn(clockImage, 0);
			timesGrid.Children.Add(clockImage);

			var startLabel = new Label { Text = AppResources.Start, FontAttributes = FontAttributes.Bold, Style = (Style)GetResource("EditReviewFormInfo") };
			Grid.SetRow(startLabel, 0);
			Grid.SetColumn(startLabel, 1);
			timesGrid.Children.Add(startLabel);

			var createdTimeLabel = new Label { Style = (Style)GetResource("EditReviewFormInfo") };
			Grid.SetRow(createdTimeLabel, 0);
			Grid.SetColumn(createdTimeLabel, 2);
			createdTimeLabel.SetBinding(Label.TextProperty, new Binding("CreatedTime"));
			timesGrid.Children.Add(createdTimeLabel);

			var endLabel = new Label { Text = AppResources.End, FontAttributes = FontAttributes.Bold, Style = (Style)GetResource("EditReviewFormInfo") };
			Grid.SetRow(endLabel, 1);
			Grid.SetColumn(endLabel, 1);
			timesGrid.Children.Add(endLabel);

			var finishedTimeLabel = new Label { Style = (Style)GetResource("EditReviewFormInfo") };
			Grid.SetRow(finishedTimeLabel, 1);
			Grid.SetColumn(finishedTimeLabel, 2);
			finishedTimeLabel.SetBinding(Label.TextProperty, new Binding("FinishedTime"));
			timesGrid.Children.Add(finishedTimeLabel);

			var editedLabel = new Label { Text = AppResources.Edited, FontAttributes = FontAttributes.Bold, Style = (Style)GetResource("EditReviewFormInfo") };
			Grid.SetRow(editedLabel, 2);
			Grid.SetColumn(editedLabel, 1);
			editedLabel.SetBinding(IsVisibleProperty, new Binding("Updated"));
			timesGrid.Children.Add(editedLabel);

			var updatedTimeLabel = new Label { Style = (Style)GetResource("EditReviewFormInfo") };
			Grid.SetRow(updatedTimeLabel, 2);
			Grid.SetColumn(updatedTimeLabel, 2);
			updatedTimeLabel.SetBinding(IsVisibleProperty, new Binding("Updated"));
			updatedTimeLabel.SetBinding(Label.TextProperty, new Binding("UpdatedTime"));
			timesGrid.Children.Add(updatedTimeLabel);

			// Header card
			var headerGrid = new Grid();
			headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			headerGrid.Children.Add(idGrid);
			headerGrid.Children.Add(titleGrid);
			headerGrid.Children.Add(timesGrid);

			var headerBorder = new Border();
			Grid.SetRow(headerBorder, 0);
			headerBorder.SetAppThemeColor(BackgroundColorProperty, (Color)GetResource("Background_Primary"), (Color)GetResource("Dark_Primary"));
			headerBorder.Style = (Style)GetResource("BorderEditQuestion");
			headerBorder.Content = headerGrid;

			// Question groups
			var questionGroupsView = new CollectionView();
			Grid.SetRow(questionGroupsView, 1);
			questionGroupsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("QuestionGroups"));
			var questionGroupTemplate = new DataTemplate();
			var questionGroupTemplateLoader = new QuestionGroupTemplateLoader();
			questionGroupTemplateLoader.root = this;
			questionGroupTemplate.LoadTemplate = questionGroupTemplateLoader.LoadDataTemplate;
			questionGroupsView.ItemTemplate = questionGroupTemplate;

			var contentGrid = new Grid();
			contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			contentGrid.Children.Add(headerBorder);
			contentGrid.Children.Add(questionGroupsView);

			var rootGrid = new Grid();
			rootGrid.Children.Add(loadingIndicator);
			rootGrid.Children.Add(contentGrid);

			Content = new ScrollView { Content = rootGrid };
		}

		private static object GetResource(string key)
		{
			// Looks up application-wide resources, not the page's own Resources dictionary.
			return Application.Current.Resources[key];
		}
	}
}
