/*
 * Scans a QR code or one-dimensional barcode with the camera and returns the first decoded text to
 * the survey page it came from. Shell query parameters supply the form file name and question
 * index. Once cameras load, the back camera starts at its largest resolution. A detection, Cancel,
 * or leaving the page stops the camera, and the _isNavigating flag, set by both GoBackToSurvey and
 * OnDisappearing, keeps the page from navigating back more than once.
 */
using Camera.MAUI;
using Camera.MAUI.ZXingHelper;
using CommunityToolkit.Maui.Core.Extensions;
using EvnoNex.ViewModels;
using ZXing;

namespace EvnoNex.Views;

public partial class BarcodeScannerPage : ContentPage, IQueryAttributable
{
    private string _formFileName;
    private bool _isNavigating;
    /// <summary>
    /// A value of -1 means no usable index arrived, so GoBackToSurvey falls back to the view
    /// model's CurrentQuestionIndex.
    /// </summary>
    private int _questionIndex = -1;

    public BarcodeScannerPage(SurveyViewModel viewModel)
    {
        InitializeComponent();
        ZxingCameraView.CamerasLoaded += ZxingCameraView_CameraLoaded;
        ZxingCameraView.BarcodeDetected += ZxingCameraViewOnBarCodeDetected;

        ZxingCameraView.BarCodeOptions = new BarcodeDecodeOptions
        {
            AutoRotate = true,
            PossibleFormats = { BarcodeFormat.QR_CODE, BarcodeFormat.All_1D },
            ReadMultipleCodes = false,
            TryHarder = true,
            TryInverted = true
        };


        ZxingCameraView.BarCodeDetectionFrameRate = 10;
        ZxingCameraView.BarCodeDetectionMaxThreads = 5;
        ZxingCameraView.ControlBarcodeResultDuplicate = true;
        ZxingCameraView.BarCodeDetectionEnabled = true;
        BindingContext = viewModel;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing key or a non-string value leaves the earlier file name in place.
        if (query.TryGetValue("formFileName", out var formFileNameValue) && formFileNameValue is string formFileName)
        {
            _formFileName = formFileName;
        }

        // The index arrives as text: "3" sets 3, while a blank, non-numeric or missing value keeps
        // -1 or the earlier index.
        if (query.TryGetValue("questionIndex", out var questionIndexValue)
            && questionIndexValue is string questionIndexText
            && !string.IsNullOrWhiteSpace(questionIndexText)
            && int.TryParse(questionIndexText, out var questionIndex))
        {
            _questionIndex = questionIndex;
        }
    }

    private void ZxingCameraView_CameraLoaded(object sender, EventArgs e)
    {
        // Only start camera if cameras are available
        if (ZxingCameraView.NumCamerasDetected == 0)
        {
            // No cameras available, don't start camera
            return;
        }

        // Use MainThread.BeginInvokeOnMainThread to ensure camera starts after page is visible
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // Falls back to the first camera of any position when no back camera is listed.
                ZxingCameraView.Camera = ZxingCameraView.Cameras.FirstOrDefault(x => x.Position == CameraPosition.Back) ?? ZxingCameraView.Cameras.FirstOrDefault();
                if (ZxingCameraView.Camera == null) 
                    return;

                // Takes the resolution with the largest pixel area: 1920x1080 (2,073,600) beats
                // 1280x720 (921,600). An empty list yields the default value.
                var resolution = ZxingCameraView.Camera.AvailableResolutions
                    .OrderByDescending(r => r.Width * r.Height)
                    .FirstOrDefault();
                await ZxingCameraView.StartCameraAsync(resolution);
            }
            catch
            {
                // Ignore camera start errors
            }
        });
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // Setting the flag here makes later detections or a Cancel tap return without navigating
        // while the page is leaving.
        _isNavigating = true;

        try
        {
            ZxingCameraView.BarCodeDetectionEnabled = false;
            await ZxingCameraView.StopCameraAsync();
            ZxingCameraView.BarcodeDetected -= ZxingCameraViewOnBarCodeDetected;
            ZxingCameraView.CamerasLoaded -= ZxingCameraView_CameraLoaded;
        }
        catch
        {
            // Ignore exceptions during cleanup
        }
    }

    private async Task GoBackToSurvey(string? scannedBarcode = null)
    {
        // Repeated detections and Cancel taps can all reach this method, so only the first caller
        // navigates.
        if (_isNavigating)
        {
            return;
        }
        _isNavigating = true;

        try
        {
            ZxingCameraView.BarCodeDetectionEnabled = false;
            await ZxingCameraView.StopCameraAsync();
        }
        catch
        {
            // Ignore exceptions during cleanup
        }

        // The cast assumes the constructor's view model is still the binding context.
        var viewModel = (SurveyViewModel)BindingContext;

        var navigationModel = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(scannedBarcode))
        {
            navigationModel["ScannedBarcode"] = scannedBarcode;
        }
        navigationModel["cleanup"] = "False";
        // Stores an int when a valid index was received, otherwise the view model's current index
        // as a string.
        navigationModel["questionIndex"] = _questionIndex >= 0 ? _questionIndex : viewModel.CurrentQuestionIndex.ToString();
        navigationModel["LoadBackup"] = "True";

        if (!string.IsNullOrEmpty(_formFileName))
        {
            navigationModel["formFileName"] = _formFileName;
        }
        // ".." pops one level in the Shell stack and hands the dictionary to the previous page as
        // query parameters.
        await Shell.Current.GoToAsync("..", navigationModel);
    }

 
    private void ZxingCameraViewOnBarCodeDetected(object? sender, BarcodeEventArgs args)
    {
        // The flag is checked here to drop events before queuing work, and again on the main
        // thread because navigation may start between posting and running.
        if (_isNavigating)
        {
            return;
        }

        // Use MainThread to ensure navigation happens on UI thread
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (_isNavigating)
            {
                return;
            }

            // Get the first non-null result
            foreach (var result in args.Result)
            {
                // Results with empty text are skipped, and only the first non-empty one is sent
                // back.
                if (!string.IsNullOrEmpty(result.Text))
                {
                    await GoBackToSurvey(result.Text);
                    break;
                }
            }
        });
    }

    private void FlashBtnClicked(object sender, EventArgs e)
    {
        // The button icon follows the new torch state.
        ZxingCameraView.TorchEnabled = !ZxingCameraView.TorchEnabled;
        if (ZxingCameraView.TorchEnabled)
        {
            FlashBtn.ImageSource = "flash_on_24dp_black_fill0_wght400_grad0_opsz24.png";
        }
        else
        {
            FlashBtn.ImageSource = "flash_off_24dp_black_fill0_wght400_grad0_opsz24.png";
        }
    }

    private void SwitchViewBtnClicked(object sender, EventArgs e)
    {
        if (ZxingCameraView.Cameras.Count > 1)
        {
            var currentCamera = ZxingCameraView.Camera;
            // Picks the first camera whose position differs from the current one. With no such
            // camera, the current camera stays selected and is restarted.
            var otherCamera = ZxingCameraView.Cameras.FirstOrDefault(c => c.Position != currentCamera!.Position);
            if (otherCamera != null)
            {
                ZxingCameraView.Camera = otherCamera;
            }
            ZxingCameraView.StartCameraAsync();
        }
    }

    private void CancelBtnClicked(object sender, EventArgs e)
    {
        // Called with no barcode, so the ScannedBarcode key is left out of the navigation
        // dictionary.
        GoBackToSurvey();
    }
}
