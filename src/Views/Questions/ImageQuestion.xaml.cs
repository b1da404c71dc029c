/*
 * Drives an image-answer question view. On construction it binds to the survey view model and asks
 * it for camera and file permissions, then enables the camera and file buttons or shows a camera
 * error label and a retry button depending on the answers. Button handlers forward to the view
 * model, and each picture action re-checks permissions first. Tapping an image opens a fullscreen
 * route with the escaped path and the current question index. ChangeResult rebinds the image list
 * on the main thread when it is given a non-empty collection.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Layouts;

namespace EvnoNex.Views.Questions;

public partial class ImageQuestion : ContentView
{
	public ImageQuestion(ViewModels.SurveyViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
		// The returned task is not awaited, so the constructor returns before the permission
		// prompts resolve and the button states are updated later.
		CheckAndAskPermission();
	}

	private async Task CheckAndAskPermission()
	{
		if (BindingContext is not ViewModels.SurveyViewModel vm) return;
		bool button_enabler;

		button_enabler = await vm.CheckAndAskPermission(EvnoNex.Resources.Enums.NeededPermissions.camera);

		CameraBtn.IsEnabled = button_enabler;
		CameraErrorLabel.IsVisible = !button_enabler;
		CameraPermissionButton.IsVisible = !button_enabler;

		button_enabler = await vm.CheckAndAskPermission(EvnoNex.Resources.Enums.NeededPermissions.read_files);
		FileBtn.IsEnabled = button_enabler;
	}

	private void OnResultChanged(object sender, EventArgs e) => ((ViewModels.SurveyViewModel)BindingContext).ResultChanged(sender, e);

	public async Task ChangeResult(ObservableCollection<string> result)
	{
		if (result == null || result.Count == 0) return;

		await MainThread.InvokeOnMainThreadAsync(async () =>
		{

			// Clearing ItemsSource and yielding before reassigning forces the list to refresh even
			// when the same collection instance is passed again.
			ImageCollection.ItemsSource = null;
			await Task.Yield();

			ImageCollection.ItemsSource = result;

			ImageCollection.InvalidateMeasure();

			// The short delay gives layout time to settle before scrolling to the first item, and
			// an InvalidOperationException from ScrollTo is ignored.
			await Task.Delay(100);

			if (result.Count > 0)
			{
				try
				{
					ImageCollection.ScrollTo(0, position: Microsoft.Maui.Controls.ScrollToPosition.Start, animate: true);
				}
				catch (InvalidOperationException)
				{
				}
			}
		});
	}
	private async void OnTakePictureClicked(object sender, EventArgs e)
	{
		ViewModels.SurveyViewModel viewModel = (ViewModels.SurveyViewModel)BindingContext;
		await CheckAndAskPermission();
		// A picture is taken only if the re-check left the camera enabled, whereas choosing a
		// picture below goes ahead whatever the file-permission result.
		if (CameraBtn.IsEnabled)
		{
			viewModel.TakePicture(sender, e);
		}
	}

	private async void OnChoosePictureClicked(object sender, EventArgs e)
	{
		ViewModels.SurveyViewModel viewModel = (ViewModels.SurveyViewModel)BindingContext;
		await CheckAndAskPermission();
		viewModel.ChoosePicture(sender, e);
	}
	private void OnRemoveImageClicked(object sender, EventArgs e)
	{
		if (sender is Button button && button.BindingContext is string fileName)
		{
			((ViewModels.SurveyViewModel)BindingContext).RemoveImage(fileName);
		}
	}

	private async void OnImageTapped(object sender, EventArgs e)
	{
		if (sender is Image image && image.BindingContext is string fileName)
		{
			int currentIndex = ((ViewModels.SurveyViewModel)BindingContext).CurrentQuestionIndex;
			await Shell.Current.GoToAsync($"FullscreenImage?imagePath={Uri.EscapeDataString(fileName)}&questionIndex={currentIndex}");
		}
	}
	private async void OnSetPermissionClicked(object sender, EventArgs e)
	{
		await ((ViewModels.SurveyViewModel)BindingContext).SetPermissions();
		// The camera controls are switched to the granted state without looking at what
		// SetPermissions actually achieved.
		CameraErrorLabel.IsVisible = false;
		CameraPermissionButton.IsVisible = false;
		CameraBtn.IsEnabled = true;
	}

}
