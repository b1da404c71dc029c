using EvnoNex.Models;
using EvnoNex.Services.Interfaces;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;

namespace EvnoNex.Services;

/// <summary>
/// Wraps MAUI geolocation. It holds one cancellation source per instance, which is replaced on each
/// current-location request.
/// </summary>
public class LocationService : ILocationService, IDisposable
{
    private CancellationTokenSource _cancellationTokenSource;
    private bool _isCheckingLocation;
    private bool _isDisposed;

    /// <summary>
    /// Only FeatureNotEnabledException reaches the caller. Every other failure returns (0, 0, 0),
    /// which callers cannot tell apart from a real fix at that point.
    /// </summary>
    public async Task<Coordinates> GetCoordinates(bool TryWithCache = false)
    {
        // Check if location services are enabled
        await EnsureLocationIsEnabledAsync();

        Coordinates location = null;

        // Try to get cached location first if requested
        if (TryWithCache)
        {
            location = await TryGetLocationWithCacheAsync().ConfigureAwait(false);
        }
        else
        {
            // Request current location
            location = await GetCurrentLocationAsync().ConfigureAwait(false);
        }

        // Return default coordinates if all attempts failed
        return location ?? GetDefaultCoordinates();
    }

    /// <summary>
    /// Ensures location services are enabled before attempting to get location
    /// </summary>
    private static async Task EnsureLocationIsEnabledAsync()
    {
        try
        {
            // Perform a quick check with proper timeout
            var request = new GeolocationRequest(GeolocationAccuracy.Lowest, TimeSpan.FromSeconds(1));
            // The result is discarded; this call only surfaces the disabled-services exception.
            // Permission and timeout errors fall into the catch below.
            await Geolocation.Default.GetLocationAsync(request);
        }
        catch (FeatureNotEnabledException)
        {
            // Location services are disabled - re-throw to be handled by caller
            throw;
        }
        catch (Exception)
        {
            // Other exceptions (like timeout) are okay - we just want to check if location is enabled
            // The actual location request will happen later
        }
    }

    /// <summary>
    /// Attempts to get location using cache first, then fallback to current location
    /// </summary>
    private async Task<Coordinates> TryGetLocationWithCacheAsync()
    {
        // Start both requests concurrently
        var cachedLocationTask = GetCachedLocationAsync();
        // Both requests run at once. The current request keeps running after a valid cached result
        // is returned.
        var currentLocationTask = GetCurrentLocationAsync();

        // Wait for the first result (cached or current)
        var firstResult = await Task.WhenAny(cachedLocationTask, currentLocationTask).ConfigureAwait(false);

        // If cached location is available and valid, use it
        if (firstResult == cachedLocationTask)
        {
            var cachedLocation = await cachedLocationTask.ConfigureAwait(false);
            // A null result or exactly (0, 0) counts as invalid.
            if (IsValidCoordinates(cachedLocation))
            {
                return cachedLocation;
            }

            // If cached is invalid, wait for current location result
            return await currentLocationTask.ConfigureAwait(false);
        }

        // If current location finished first, use it
        return await currentLocationTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Validates coordinates for reasonable values
    /// </summary>
    private static bool IsValidCoordinates(Coordinates coordinates)
    {
        // Only the exact point (0, 0) is rejected. Latitude 0 with longitude 12.5 passes.
        return coordinates != null &&
               (coordinates.Latitude != 0.0 ||
               coordinates.Longitude != 0.0);
    }

    /// <summary>
    /// Returns default coordinates with zero values
    /// </summary>
    private static Coordinates GetDefaultCoordinates()
    {
        // These are the values IsValidCoordinates rejects, so a fallback never looks like a valid
        // fix.
        return new Coordinates
        {
            Longitude = 0,
            Latitude = 0,
            Altitude = 0
        };
    }

    /// <summary>
    /// Gets the last known location from device cache
    /// </summary>
    private static async Task<Coordinates> GetCachedLocationAsync()
    {
        try
        {
            // The last known location can be arbitrarily old; no age check is made.
            var location = await Geolocation.Default.GetLastKnownLocationAsync().ConfigureAwait(false);
            return location != null ? ConvertToCoordinates(location) : null;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error getting cached location: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Requests current location with best accuracy and proper timeout
    /// </summary>
    private async Task<Coordinates> GetCurrentLocationAsync()
    {
        try
        {
            // Read by CancelRequest, which cancels only while a request is marked active.
            _isCheckingLocation = true;

            var locationRequest = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
            // The previous source is disposed before being replaced, so only the newest request
            // can be cancelled.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();

            var locationTask = Geolocation.Default.GetLocationAsync(locationRequest, _cancellationTokenSource.Token);

            // The 15-second outer timer sits above the request's own 10-second timeout. Sharing
            // the token lets a cancel stop the delay as well.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(15), _cancellationTokenSource.Token);

            // Wait for either location or timeout
            var completedTask = await Task.WhenAny(locationTask, timeoutTask).ConfigureAwait(false);

            if (completedTask == locationTask)
            {
                var location = await locationTask.ConfigureAwait(false);
                return location != null ? ConvertToCoordinates(location) : null;
            }
            else
            {
                // Timeout occurred
                System.Console.WriteLine("Location request timed out after 15 seconds");
                // Cancels the platform request that is still pending after the outer timeout.
                CancelRequest();
                return null;
            }
        }
        catch (FeatureNotEnabledException)
        {
            // Location services are disabled - re-throw to be handled by caller
            throw;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"Error getting current location: {ex.Message}");
            return null;
        }
        finally
        {
            _isCheckingLocation = false;
        }
    }

    /// <summary>
    /// Converts MAUI Location to our Coordinates model
    /// </summary>
    private static Coordinates ConvertToCoordinates(Location location)
    {
        return new Coordinates
        {
            Latitude = location.Latitude,
            Longitude = location.Longitude,
            Altitude = location.Altitude
        };
    }

    /// <summary>
    /// Cancels the current location request if active
    /// </summary>
    private void CancelRequest()
    {
        // Skips cancelling when no request is active, no source exists, or it is already
        // cancelled.
        if (_isCheckingLocation && _cancellationTokenSource != null &&
            !_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Safe to call repeatedly; the second call does nothing. An in-flight request is not cancelled
    /// first.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _cancellationTokenSource?.Dispose();
        _isDisposed = true;
    }
}
