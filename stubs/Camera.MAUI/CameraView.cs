// Stand-in for Camera.MAUI's CameraView: a view that draws nothing; a test loads the cameras the device has and
// raises the barcodes the camera would see (ZXing.Net results).
using System.Collections.ObjectModel;
using Camera.MAUI.ZXingHelper;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace Camera.MAUI
{
    public enum CameraPosition { Unknown, Back, Front }

    public enum CameraResult { Success, NoCameraSelected }

    public class CameraInfo
    {
        public CameraPosition Position { get; set; }
        public List<Size> AvailableResolutions { get; set; } = new();
    }

    public delegate void BarcodeResultHandler(object sender, BarcodeEventArgs args);

    public class CameraView : View
    {
        public event EventHandler? CamerasLoaded;
        public event BarcodeResultHandler? BarcodeDetected;

        public ObservableCollection<CameraInfo> Cameras { get; } = new();
        public int NumCamerasDetected => Cameras.Count;
        public CameraInfo? Camera { get; set; }
        public bool TorchEnabled { get; set; }
        public BarcodeDecodeOptions? BarCodeOptions { get; set; }
        public bool BarCodeDetectionEnabled { get; set; }
        public int BarCodeDetectionFrameRate { get; set; }
        public int BarCodeDetectionMaxThreads { get; set; }
        public bool ControlBarcodeResultDuplicate { get; set; }

        /// <summary>True between StartCameraAsync and StopCameraAsync.</summary>
        public bool IsStarted { get; private set; }

        public Task<CameraResult> StartCameraAsync(Size resolution = default)
        {
            IsStarted = Camera != null;
            return Task.FromResult(IsStarted ? CameraResult.Success : CameraResult.NoCameraSelected);
        }

        public Task<CameraResult> StopCameraAsync()
        {
            IsStarted = false;
            return Task.FromResult(CameraResult.Success);
        }

        /// <summary>What the device does once the view is shown: lists its cameras, then raises CamerasLoaded.</summary>
        public void LoadCameras(params CameraInfo[] cameras)
        {
            foreach (var camera in cameras)
                Cameras.Add(camera);
            CamerasLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>What the camera does when it sees barcodes: raises BarcodeDetected while detection is enabled.</summary>
        public void SendBarcodeDetected(params ZXing.Result[] results)
        {
            if (BarCodeDetectionEnabled)
                BarcodeDetected?.Invoke(this, new BarcodeEventArgs { Result = results });
        }
    }

    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCameraView(this MauiAppBuilder builder) => builder;
    }
}

namespace Camera.MAUI.ZXingHelper
{
    using ZXing;

    public record BarcodeDecodeOptions
    {
        public bool AutoRotate { get; init; }
        public IList<BarcodeFormat> PossibleFormats { get; init; } = new List<BarcodeFormat>();
        public bool ReadMultipleCodes { get; init; }
        public bool TryHarder { get; init; }
        public bool TryInverted { get; init; }
    }

    public record BarcodeEventArgs
    {
        public Result[] Result { get; init; } = Array.Empty<Result>();
    }
}
