// Stand-in for MAUI Essentials' MediaPicker (Microsoft.Maui.Media) and FilePicker (Microsoft.Maui.Storage):
// a pick returns the file the host or a test sets; by default the user cancels (null).
namespace Microsoft.Maui.Storage
{
    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }

        public string FileName { get; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class PickOptions
    {
        public static PickOptions Default { get; } = new();
    }

    public static class FilePicker
    {
        public static DeviceFilePicker Default { get; } = new();
    }

    /// <summary>The stand-in's file picker.</summary>
    public sealed class DeviceFilePicker
    {
        /// <summary>The file the user picks next (null: the user cancels).</summary>
        public FileResult? PickedFile { get; set; }

        public Task<FileResult?> PickAsync(PickOptions? options = null) => Task.FromResult(PickedFile);
    }
}

namespace Microsoft.Maui.Media
{
    using Microsoft.Maui.Storage;

    public static class MediaPicker
    {
        public static DeviceMediaPicker Default { get; } = new();
    }

    /// <summary>The stand-in's camera and photo gallery.</summary>
    public sealed class DeviceMediaPicker
    {
        public bool IsCaptureSupported { get; set; } = true;

        /// <summary>The photo the camera takes or the user picks next (null: the user cancels).</summary>
        public FileResult? Photo { get; set; }

        public Task<FileResult?> CapturePhotoAsync() => Task.FromResult(Photo);

        public Task<FileResult?> PickPhotoAsync() => Task.FromResult(Photo);
    }
}
