/*
 * Captures a GPS position for a survey question, either as one fix or as an average over a
 * user-chosen number of fixes. Single mode calls the view model's GetLocation once, shows the
 * result and forwards it as the answer. Average mode runs CollectGPSPoints, which makes at most
 * one attempt per second, keeps running sums and shows the average as points arrive, then hands a
 * copy of the point list to ChangeResult and the view model. The Start handler resets the
 * collection state held in fields, and Stop cancels it. ChangeResult also rebuilds the UI from a
 * saved answer, which may be a single Coordinates or a list.
 */
using System.Diagnostics;
using EvnoNex.Models;
using EvnoNex.Resources.Enums;
using EvnoNex.Resources.Localization;
using EvnoNex.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace EvnoNex.Views.Questions;
public partial class LocationQuestion : ContentView
{
    // Constants for point count validation
    private const int MIN_POINT_COUNT = 1;
    /// <summary>
    /// The Start handler checks the entry against these bounds, so 0 or 501 shows the out-of-range
    /// message.
    /// </summary>
    private const int MAX_POINT_COUNT = 500;

    // Collection state
    private List<Coordinates> _collectedPoints = new();
    /// <summary>
    /// A new source is created on each Start, and Stop cancels the current one; it is null until
    /// the first Start, hence the ?. in the Stop handler.
    /// </summary>
    private CancellationTokenSource? _collectionCancellationTokenSource;
    /// <summary>
    /// True only while a Start run is in progress; it is cleared in that handler's finally block.
    /// </summary>
    private bool _isCollecting = false;
    private int _targetPointCount;
    // Live running-average accumulators (updated as each point arrives)
    private double _sumLatitude, _sumLongitude, _sumAltitude;
    /// <summary>
    /// Altitude is optional on each fix, so it has its own count, while latitude and longitude are
    /// divided by the list count.
    /// </summary>
    private int _altitudeCount;

    /// <summary>
    /// The permission check is started but not awaited, so the view is built before the check
    /// finishes.
    /// </summary>
    public LocationQuestion(SurveyViewModel surveyViewModel)
    {
        InitializeComponent();
        BindingContext = surveyViewModel;
        _ = CheckPermission();
    }

    public async Task CheckPermission()
    {
        // Only a denial changes the UI: it shows the error and the button that requests permission
        // again.
        if (!await ((SurveyViewModel)BindingContext).CheckAndAskPermission(NeededPermissions.location))
        {
            LocationErrorLabel.Text = AppResources.LocationNotGranted;
            LocationError.IsVisible = true;
            LocationPermissionButton.IsVisible = true;
        }
    }

    /// <summary>
    /// A null result is ignored, and so is an empty list or any other type; every other result both
    /// fills the entries and switches the controls between single and average mode.
    /// </summary>
    public void ChangeResult(object? result)
    {
        if (result == null)
            return;

        // Check if result is a single Coordinates or a list with points
        if (result is Coordinates coordinates)
        {
            // Single point mode or average result
            DisplayCoordinates(coordinates);
            
            // If this was an average calculation, update the UI to reflect average mode
            if (coordinates.Points != null && coordinates.Points.Count > 0)
            {
                // A Coordinates that carries Points counts as an averaged answer, so its point
                // count goes back into the entry, ready for another run of the same size.
                AverageModeCheckBox.IsChecked = true;
                PointCountEntry.Text = coordinates.Points.Count.ToString();
                PointCountEntry.IsEnabled = true;
                GetLocationButton.IsVisible = false;
                StartButton.IsVisible = true;
                CountdownLabel.Text = string.Format(AppResources.LocationPointsCollected, coordinates.Points.Count);
                CountdownLabel.IsVisible = true;
            }
            else
            {
                // A plain fix returns the controls to single-shot mode.
                AverageModeCheckBox.IsChecked = false;
                PointCountEntry.IsEnabled = false;
                GetLocationButton.IsVisible = true;
                StartButton.IsVisible = false;
                CountdownLabel.IsVisible = false;
            }
        }
        else if (result is List<Coordinates> coordinateList && coordinateList.Count > 0)
        {
            // Set checkbox to checked since we have multiple points
            DisplayCoordinates(new Coordinates { Latitude = coordinateList.Average(c => c.Latitude),
                Longitude = coordinateList.Average(c => c.Longitude), Altitude = coordinateList.Average(c => c.Altitude) });
            
            // Update UI to reflect average mode is active
            AverageModeCheckBox.IsChecked = true;
            // The altitude was averaged over double? values, which skips null altitudes and gives
            // null when all of them are null; that then shows as 0 m.
            PointCountEntry.Text = coordinateList.Count.ToString();
            PointCountEntry.IsEnabled = true;
            GetLocationButton.IsVisible = false;
            StartButton.IsVisible = true;
            CountdownLabel.Text = string.Format(AppResources.LocationPointsCollected, coordinateList.Count);
            CountdownLabel.IsVisible = true;
        }
    }

    private void DisplayCoordinates(Coordinates coordinates)
    {
        // ToString uses the current culture, so the decimal separator follows the device settings.
        LatitudeEntry.Text = System.Math.Round(coordinates.Latitude, 5).ToString() + " °";
        LongitudeEntry.Text = System.Math.Round(coordinates.Longitude, 5).ToString() + " °";
        AltitudeEntry.Text = System.Math.Round(coordinates.Altitude ?? 0, 2).ToString() + " m";
    }

    // Forwards a changed result to the view model
    private void OnResultChanged(object sender, EventArgs e)
    {
        ((SurveyViewModel)BindingContext).ResultChanged(sender, e);
    }

    // Event handler for average mode checkbox change
    private void OnAverageModeChanged(object sender, CheckedChangedEventArgs e)
    {
        // Switching modes swaps which action button is visible.
        PointCountEntry.IsEnabled = e.Value;
        
        GetLocationButton.IsVisible = !e.Value;
        StartButton.IsVisible = e.Value;
        
        if (e.Value)
        {
            PointCountEntry.Focus();
        }
        
        // Counts and errors left over from the other mode no longer apply, so they are hidden.
        CountdownLabel.IsVisible = false;
        
        LocationError.IsVisible = false;
        LocationPermissionButton.IsVisible = false;
    }

    // Event handler for Start button click
    private async void OnStartCollectionClicked(object sender, EventArgs e)
    {

        LocationError.IsVisible = false;
        LocationPermissionButton.IsVisible = false;

        // Empty or non-numeric text such as "abc" gives the invalid-count message, while a number
        // such as 600 gives the out-of-range message.
        bool isNumber = int.TryParse(PointCountEntry.Text, out int pointCount);
        if (!isNumber || 
            pointCount < MIN_POINT_COUNT || pointCount > MAX_POINT_COUNT)
        {
            if (isNumber)
            {
                LocationErrorLabel.Text = string.Format(AppResources.LocationPointCountOutOfRange, MIN_POINT_COUNT, MAX_POINT_COUNT);
            }
            else
            {
                LocationErrorLabel.Text = AppResources.LocationInvalidPointCount;
            }
            LocationError.IsVisible = true;
            return;
        }
        
        // The sums build up across points, so without this reset a second run would mix in the
        // first run's values.
        _targetPointCount = pointCount;
        _collectedPoints.Clear();
        _sumLatitude = 0;
        _sumLongitude = 0;
        _sumAltitude = 0;
        _altitudeCount = 0;
        _isCollecting = true;
        _collectionCancellationTokenSource = new CancellationTokenSource();
        
       
        // Disabling also sets CanNavigate to false, so the user cannot leave the question during a
        // run.
        SetUIEnabled(false);
        StopButton.IsVisible = true;
        StartButton.IsVisible = false;
        CountdownLabel.IsVisible = true;
        
        try
        {
            // CollectGPSPoints handles most cancellations itself with break; this catch covers any
            // that escape it.
            await CollectGPSPoints(_collectionCancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Collection was cancelled
        }
        finally
        {
            // The finally block restores the controls whether the run finished, was stopped or
            // threw.
            _isCollecting = false;
            SetUIEnabled(true);
            StopButton.IsVisible = false;
            StartButton.IsVisible = true;
        }
    }

    // Event handler for Stop button click
    private void OnStopCollectionClicked(object sender, EventArgs e)
    {
        // The loop checks the token only between steps, and GetLocation does not receive it, so a
        // request already in progress completes before the loop breaks.
        _collectionCancellationTokenSource?.Cancel();
    }

    private void DisplayRunningAverage()
    {
        // With latitudes 10.0 and 10.2, the sum 20.2 divided by 2 shows 10.1.
        int count = _collectedPoints.Count;
        if (count == 0) return;

        double avgLat = _sumLatitude / count;
        double avgLon = _sumLongitude / count;
        // With three points where only two have altitudes, 100 and 110, the result is 210 / 2 =
        // 105 rather than 210 / 3 = 70.
        double avgAlt = _altitudeCount > 0 ? _sumAltitude / _altitudeCount : 0;

        LatitudeEntry.Text = System.Math.Round(avgLat, 5).ToString() + " °";
        LongitudeEntry.Text = System.Math.Round(avgLon, 5).ToString() + " °";
        AltitudeEntry.Text = System.Math.Round(avgAlt, 2).ToString() + " m";
    }

    private async Task CollectGPSPoints(CancellationToken cancellationToken)
    {
        var viewModel = (SurveyViewModel)BindingContext;

        while (_collectedPoints.Count < _targetPointCount && !cancellationToken.IsCancellationRequested)
        {
            int remainingPoints = _targetPointCount - _collectedPoints.Count;
            CountdownLabel.Text = string.Format(AppResources.LocationRemainingPoints, remainingPoints);

            var iterationTimer = Stopwatch.StartNew();

            try
            {
                // The cancellation token is not passed here, so cancellation is checked again
                // right after the call.
                var location = await viewModel.GetLocation();

                if (cancellationToken.IsCancellationRequested)
                    break;

                // A 0,0 fix is treated as no fix and is not counted; continue also skips the
                // one-second wait, so the next attempt starts at once.
                if (location.Latitude == 0 && location.Longitude == 0)
                    continue;

                var newPoint = new Coordinates
                {
                    Latitude = location.Latitude,
                    Longitude = location.Longitude,
                    Altitude = location.Altitude
                };

                _collectedPoints.Add(newPoint);

                // Update running-average accumulators
                _sumLatitude += newPoint.Latitude;
                _sumLongitude += newPoint.Longitude;
                if (newPoint.Altitude.HasValue)
                {
                    _sumAltitude += newPoint.Altitude.Value;
                    _altitudeCount++;
                }

                DisplayRunningAverage();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (PermissionException)
            {
                // A permission or disabled-service error ends the run; any points already gathered
                // are still reported below, because the token was not cancelled.
                LocationErrorLabel.Text = AppResources.LocationNotGranted;
                LocationPermissionButton.IsVisible = true;
                LocationError.IsVisible = true;
                break;
            }
            catch (FeatureNotEnabledException)
            {
                LocationErrorLabel.Text = AppResources.LocationNotEnabled;
                LocationError.IsVisible = true;
                break;
            }
            catch (Exception ex)
            {
                // Any other error is only logged, and the loop retries after the wait; the number
                // printed is the point that was being fetched.
                Console.WriteLine($"Error collecting GPS point {_collectedPoints.Count + 1}: {ex.Message}");
            }

            // Each pass is held to about one second: a fix that took 300 ms is followed by a 700
            // ms wait, and one that took 1.4 s gets no wait.
            var remaining = TimeSpan.FromSeconds(1) - iterationTimer.Elapsed;
            if (remaining > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(remaining, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        
        // If we have at least one point, notify the ViewModel with all points collected
        if (_collectedPoints.Count > 0 && !cancellationToken.IsCancellationRequested)
        {
            // The copy protects the list given to the view model from the Clear in the next Start;
            // after Stop, nothing is reported and the gathered points are dropped.
            var collectedPoints = new List<Coordinates>(_collectedPoints);
            ChangeResult(collectedPoints);
            OnResultChanged(collectedPoints, EventArgs.Empty);
        }
    }
    
    // Helper method to toggle UI enabled state
    private void SetUIEnabled(bool enabled)
    {
        var viewModel = (SurveyViewModel)BindingContext;
        
        AverageModeCheckBox.IsEnabled = enabled;
        // The count entry becomes editable again only in average mode.
        PointCountEntry.IsEnabled = enabled && AverageModeCheckBox.IsChecked;
        GetLocationButton.IsEnabled = enabled;
        StartButton.IsEnabled = enabled;
        viewModel.CanNavigate = enabled;
    }

    // Event handler for Get Location button click
    private async void OnGetLocationClicked(object sender, EventArgs e)
    {
        var viewModel = (SurveyViewModel)BindingContext;

        LocationError.IsVisible = false;
        LocationPermissionButton.IsVisible = false;
        // Every exception below is caught, so IsLoading is always reset at the end.
        viewModel.IsLoading = true;

        try
        {
            var location = await viewModel.GetLocation();
            // The same object goes to ChangeResult for display and to the view model as the
            // sender.
            ChangeResult(location);
            OnResultChanged(location, e);
        }
        catch (PermissionException)
        {
            LocationErrorLabel.Text = AppResources.LocationNotGranted;
            LocationPermissionButton.IsVisible = true;
            LocationError.IsVisible = true;
        }
        catch (FeatureNotEnabledException)
        {
            LocationErrorLabel.Text = AppResources.LocationNotEnabled;
            LocationError.IsVisible = true;
        }
        catch
        {
            // Any other failure shows the generic location error.
            LocationErrorLabel.Text = AppResources.LocationError;
            LocationError.IsVisible = true;
        }

        viewModel.IsLoading = false;
    }

    // Event handler for setting the location permissions
    private async void OnSetPermissionClicked(object sender, EventArgs e)
    {
        var viewModel = (SurveyViewModel)BindingContext;
        // Reset state
        LocationError.IsVisible = false;
        LocationPermissionButton.IsVisible = false;

        // The error stays hidden after this call; only a later action or check shows it again.
        await viewModel.SetPermissions();
    }
}
