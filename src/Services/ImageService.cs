/*
 * Gets photos from the camera or the photo picker and stores them, usually re-encoded as JPEG, in
 * the cache directory. It later moves or deletes them between the cache and per-form folders under
 * the app data images directory. Both pickers race the platform call against a timeout and return
 * null if the timeout wins. Each image passes through CompressImageAsync, which reads the bytes
 * with one retry, corrects EXIF orientation, shrinks the image to fit 2400×2400 and writes a JPEG
 * at quality 75 beside its source. The pickers rethrow errors, while the other methods log them
 * and return null or do nothing.
 */
using SkiaSharp;
using EvnoNex.Resources.Constant;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Directory = System.IO.Directory;

using System.Linq;

namespace EvnoNex.Services
{
    public class ImageService : EvnoNex.Services.Interfaces.IImageService
    {
        
        /// <summary>
        /// Take a picture with the camera
        /// </summary>
        /// <returns>Path to the captured image with timeout protection</returns>
        public async Task<string?> TakePictureWithCamera()
        {
            // When the device cannot capture, the method goes straight to returning null without
            // touching the camera.
            if (MediaPicker.Default.IsCaptureSupported)
            {
                try
                {
                    // Add timeout protection for camera operations
                    var captureTask = MediaPicker.Default.CapturePhotoAsync();
                    // The delay races the capture in Task.WhenAny. Whichever finishes first
                    // decides the outcome, and when the delay wins the method logs and returns
                    // null.
                    var timeoutTask = Task.Delay(PerformanceConst.Timeouts.CAMERA_OPERATION_TIMEOUT);
                    
                    var completedTask = await Task.WhenAny(captureTask, timeoutTask).ConfigureAwait(false);
                    
                    if (completedTask == captureTask)
                    {
                        if (await captureTask.ConfigureAwait(false) is FileResult photo)
                        {
                            // A null result, such as a cancelled capture, fails the pattern match
                            // and falls through to return null.
                            return await ProcessImageFileAsync(photo).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Camera operation timed out
                        Console.WriteLine("Camera capture operation timed out after 2 minutes");
                    }
                }
                catch (Exception ex)
                {
                    // Log the exception
                    Console.WriteLine($"Error capturing photo: {ex.Message}");
                    // Capture and processing errors are logged and rethrown, unlike a timeout,
                    // which only yields null.
                    throw;
                }
            }
            return null;
        }

        /// <summary>
        /// Select a picture by file selector
        /// </summary>
        /// <returns>Path to the captured image with timeout protection</returns>
        public async Task<string?> ChoosePictureByFileSelector()
        {
            try
            {
                // Add timeout protection for file picker operations
                var pickTask = MediaPicker.Default.PickPhotoAsync();
                var timeoutTask = Task.Delay(PerformanceConst.Timeouts.FILE_PICKER_TIMEOUT);
                
                var completedTask = await Task.WhenAny(pickTask, timeoutTask).ConfigureAwait(false);
                
                if (completedTask == pickTask)
                {
                    if (await pickTask.ConfigureAwait(false) is FileResult photo)
                    {
                        // The default Guid format, with hyphens, keeps repeated picks of the same
                        // file from colliding in the cache; photo.jpg becomes "<guid>_photo.jpg".
                        var newFile = $"{Guid.NewGuid()}_{photo.FileName}";
                        // Yields null rather than throwing when compression and copying both fail,
                        // because CopyImageAsync catches its own errors.
                        return await CopyImageAsync(photo.FullPath, newFile).ConfigureAwait(false);
                    }
                }
                else
                {
                    // File picker operation timed out
                    Console.WriteLine("File picker operation timed out after 2 minutes");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error picking photo: {ex.Message}");
                throw;
            }
            return null;
        }

        /// <summary>
        /// Delete image from cache directory
        /// </summary>
        /// <param name="filename">Filename to delete</param>
        public void DeleteImageCache(string filename)
        {
            try
            {
                // Takes a bare file name and combines it with the cache directory. A missing file
                // is ignored, and a failed delete is only logged.
                var path = Path.Combine(DirectoryConst.CacheDirectory, filename);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting cached image: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete image from AppData directory by full path
        /// </summary>
        /// <param name="appDataPath">Full path to the image in AppData directory</param>
        public void DeleteImageFromAppData(string appDataPath)
        {
            try
            {
                // Unlike DeleteImageCache, this takes a full path. A missing file or a failed
                // delete is only logged, never thrown.
                if (File.Exists(appDataPath))
                {
                    File.Delete(appDataPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting image from app data: {ex.Message}");
            }
        }

        /// <summary>
        /// Move an image from cache directory to AppData directory
        /// </summary>
        /// <param name="cachePath">Full path to the image in cache</param>
        /// <param name="formId">Form ID for organizing images</param>
        /// <returns>New path in AppData directory, or null if move failed</returns>
        public async Task<string?> MoveImageFromCacheToAppData(string cachePath, string formId)
        {
            try
            {
                // A blank or missing source returns null before any directory is created.
                if (string.IsNullOrWhiteSpace(cachePath) || !File.Exists(cachePath))
                    return null;

                // Create AppData images directory - organized by form
                var formImageDirectory = GetAppDataImageDirectory(formId);
                if (!Directory.Exists(formImageDirectory))
                {
                    Directory.CreateDirectory(formImageDirectory);
                }

                // Generate filename for AppData (keep original name)
                var originalFilename = Path.GetFileName(cachePath);
                // The destination keeps the cache file's name inside the form's folder.
                var appDataPath = Path.Combine(formImageDirectory, originalFilename);

                // Check if file already exists in AppData, add suffix if needed
                if (File.Exists(appDataPath))
                {
                    var nameWithoutExt = Path.GetFileNameWithoutExtension(originalFilename);
                    var extension = Path.GetExtension(originalFilename);
                    // On a name clash, the current Unix time in seconds is appended, so photo.jpg
                    // becomes photo_<seconds>.jpg.
                    var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    originalFilename = $"{nameWithoutExt}_{timestamp}{extension}";
                    appDataPath = Path.Combine(formImageDirectory, originalFilename);
                }

                // Move file using async copy and delete to avoid blocking
                await using (var sourceStream = File.OpenRead(cachePath))
                await using (var destinationStream = File.Create(appDataPath))
                {
                    // Both streams close at the end of this block, before the cache file is
                    // deleted. If the copy throws, the catch returns null and the cache file stays
                    // in place.
                    await sourceStream.CopyToAsync(destinationStream).ConfigureAwait(false);
                }
                
                // Delete original from cache after successful copy
                File.Delete(cachePath);
                
                // The cache file has been deleted by now, so only this path refers to the image.
                return appDataPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error moving image from cache to app data: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get the AppData directory path for organizing images by form
        /// </summary>
        /// <param name="formId">Form ID</param>
        /// <returns>Directory path for the form's images</returns>
        public string GetAppDataImageDirectory(string formId)
        {
            // formId is used directly as a subdirectory name, so all images of one form share one
            // folder.
            return Path.Combine(DirectoryConst.AppDataImagesDirectory, formId);
        }

        private static async Task<string?> ProcessImageFileAsync(FileResult photo)
        {
            try
            {
                // The :N format writes the Guid as 32 hex digits without hyphens. GetFileName
                // strips any directory part from the photo's FileName.
                var newFile = $"{Guid.NewGuid():N}_{Path.GetFileName(photo.FileName)}";
                var localFilePath = Path.Combine(DirectoryConst.CacheDirectory, newFile);

                // Ensure directory exists
                Directory.CreateDirectory(DirectoryConst.CacheDirectory);

                // Copy and compress image
                await using var sourceStream = await photo.OpenReadAsync().ConfigureAwait(false);
                await using var localFileStream = File.Create(localFilePath);
                
                await sourceStream.CopyToAsync(localFileStream).ConfigureAwait(false);
                // Closing the copy here flushes its bytes and releases the file before
                // CompressImageAsync reopens it. The second disposal at scope end is harmless.
                await localFileStream.DisposeAsync().ConfigureAwait(false); // close the copy before compressing it

                // The compressed copy is written into the cache directory next to the raw copy,
                // with a _compressed_ suffix.
                var compressedPath = await CompressImageAsync(localFilePath, 75, 2400, 2400).ConfigureAwait(false);
                
                // Delete the original file after compression to avoid file locking issues
                if (compressedPath != null)
                {
                    try
                    {
                        if (File.Exists(localFilePath))
                        {
                            File.Delete(localFilePath);
                        }
                        // On this path, only the compressed file remains in the cache.
                        return compressedPath;
                    }
                    catch (Exception deleteEx)
                    {
                        Console.WriteLine($"Warning: Could not delete original file after compression: {deleteEx.Message}");
                        return compressedPath; // Still return compressed path even if delete fails
                    }
                }

                // Compression returned null instead of throwing, so the uncompressed cache copy is
                // returned.
                return localFilePath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ProcessImageFileAsync: {ex.Message}");
                throw; // Re-throw to be caught by caller
            }
        }

        private static async Task<string?> CompressImageAsync(
            string sourcePath,
            int quality = 75,
            int maxWidth = 2400,
            int maxHeight = 2400)
        {
            // A missing source returns null, and the catch turns any later failure into null as
            // well. Callers then fall back to the uncompressed file.
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                return null;

            try
            {
                var outputPath = GenerateCompressedImagePath(sourcePath);
                var sourceBytes = await ReadImageBytesWithRetry(sourcePath).ConfigureAwait(false);

                await ProcessAndSaveCompressedImage(sourceBytes, outputPath, quality, maxWidth, maxHeight).ConfigureAwait(false);

                return outputPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error compressing image: {ex.Message}");
                return null;
            }
        }

        private static string GenerateCompressedImagePath(string sourcePath)
        {
            // GetDirectoryName returns null for a root path, in which case the cache directory is
            // used. The name keeps the source's lowercased extension, while SaveCompressedBitmap
            // writes JPEG content.
            var directory = Path.GetDirectoryName(sourcePath) ?? DirectoryConst.CacheDirectory;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(sourcePath);
            var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            
            // For example, /cache/abc.JPG yields /cache/abc_compressed_<32 hex digits>.jpg.
            return Path.Combine(directory, $"{fileNameWithoutExt}_compressed_{Guid.NewGuid():N}{extension}");
        }

        private static async Task<byte[]> ReadImageBytesWithRetry(string sourcePath)
        {
            try
            {
                // FileShare.Read lets other readers keep the file open. The whole file is read
                // into one array sized from Length, and ReadExactlyAsync throws if fewer bytes
                // arrive.
                using var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var sourceBytes = new byte[sourceStream.Length];
                await sourceStream.ReadExactlyAsync(sourceBytes).ConfigureAwait(false);
                return sourceBytes;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading source file: {ex.Message}");
                // Waits 500 ms and tries exactly once more. A second failure propagates to
                // CompressImageAsync, which returns null.
                await Task.Delay(500).ConfigureAwait(false);
                using var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var sourceBytes = new byte[sourceStream.Length];
                await sourceStream.ReadExactlyAsync(sourceBytes).ConfigureAwait(false);
                return sourceBytes;
            }
        }

        private static async Task ProcessAndSaveCompressedImage(byte[] sourceBytes, string outputPath, 
            int quality, int maxWidth, int maxHeight)
        {
            // Decoding, rotating, resizing and encoding are CPU-bound, so they run on the thread
            // pool.
            await Task.Run(() =>
            {
                using var memoryStream = new MemoryStream(sourceBytes);
                // Reading the metadata advances the stream, so Position is reset before decoding.
                var orientation = ExtractImageOrientation(memoryStream);
                
                memoryStream.Position = 0;
                using var originalBitmap = SKBitmap.Decode(memoryStream);
                // CompressImageAsync catches this exception and turns it into a null result.
                if (originalBitmap == null) throw new InvalidDataException("The image format cannot be decoded.");

                // Orientation is applied before sizing, so the limits are checked against the
                // upright width and height.
                using var correctedBitmap = ApplyOrientation(originalBitmap, orientation);
                var (newWidth, newHeight) = CalculateNewDimensions(correctedBitmap.Width, correctedBitmap.Height, maxWidth, maxHeight);
                using var resizedBitmap = ResizeIfNeeded(correctedBitmap, newWidth, newHeight);
                
                // ResizeIfNeeded returns null when the size is unchanged, and the oriented bitmap
                // is then encoded directly.
                SaveCompressedBitmap(resizedBitmap ?? correctedBitmap, outputPath, quality);
            }).ConfigureAwait(false);
        }

        private static int ExtractImageOrientation(MemoryStream memoryStream)
        {
            try
            {
                var dirs = ImageMetadataReader.ReadMetadata(memoryStream);
                var exifDir = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
                // Orientation 1 means no transform. It is also used when the EXIF IFD0 directory
                // or its orientation tag is missing.
                return exifDir?.TryGetInt32(ExifIfd0Directory.TagOrientation, out int orientationValue) == true 
                    ? orientationValue : 1; // Orientation unknown, default to normal
            }
            catch
            {
                // Unreadable metadata is not treated as an error; the image is kept as decoded.
                return 1; // Default to normal if no EXIF data
            }
        }

        private static (int newWidth, int newHeight) CalculateNewDimensions(int originalWidth, int originalHeight, 
            int maxWidth, int maxHeight)
        {
            // A non-positive limit disables resizing, and an image within both limits keeps its
            // size. Images are never enlarged.
            if (maxWidth <= 0 || maxHeight <= 0 || (originalWidth <= maxWidth && originalHeight <= maxHeight))
                return (originalWidth, originalHeight);

            var scaleWidth = (double)maxWidth / originalWidth;
            var scaleHeight = (double)maxHeight / originalHeight;
            // The smaller ratio keeps the aspect ratio. For 4000×3000 with limits of 2400×2400,
            // the ratios are 0.6 and 0.8, so the scale is 0.6 and the result is 2400×1800; the int
            // casts truncate any fraction.
            var scale = Math.Min(scaleWidth, scaleHeight);

            return ((int)(originalWidth * scale), (int)(originalHeight * scale));
        }

        private static SKBitmap? ResizeIfNeeded(SKBitmap bitmap, int newWidth, int newHeight)
        {
            if (newWidth == bitmap.Width && newHeight == bitmap.Height)
                return null;

            // Returns a new bitmap, which the caller's using disposes, while the input bitmap
            // stays owned by its own using.
            return bitmap.Resize(new SKImageInfo(newWidth, newHeight), SKSamplingOptions.Default);
        }

        private static void SaveCompressedBitmap(SKBitmap bitmap, string outputPath, int quality)
        {
            using var image = SKImage.FromBitmap(bitmap);
            // Always encodes as JPEG at the given quality, whatever the source format was.
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            using var memStream = new MemoryStream();
            data.SaveTo(memStream);
            memStream.Position = 0;
            // FileMode.Create overwrites any existing file at outputPath.
            using var outputFileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
            memStream.CopyTo(outputFileStream);
        }

        // Returns a corrected SKBitmap based on EXIF orientation value
        private static SKBitmap ApplyOrientation(SKBitmap src, int orientation)
        {
            // Returns the same instance, not a copy, for the normal orientation.
            if (orientation == 1) return src;

            SKBitmap corrected;
            // Cases 2 to 4 keep the size, while cases 5 to 8 swap width and height because they
            // turn the image a quarter turn. Canvas calls apply to the drawn bitmap in reverse
            // order.
            switch (orientation)
            {
                case 2: // Mirror horizontal
                    corrected = new SKBitmap(src.Width, src.Height, false);
                    using (var canvas = new SKCanvas(corrected))
                    {
                        canvas.Scale(-1f, 1f);
                        canvas.Translate(-src.Width, 0f);
                        canvas.DrawBitmap(src, 0f, 0f);
                    }
                    break;
                case 3: // Rotate 180
                    corrected = new SKBitmap(src.Width, src.Height, false);
                    using (var canvas = new SKCanvas(corrected))
                    {
                        canvas.Translate(src.Width, src.Height);
                        canvas.RotateDegrees(180f);
                        canvas.DrawBitmap(src, 0f, 0f);
                    }
                    break;
                case 4: // Mirror vertical
                    corrected = new SKBitmap(src.Width, src.Height, false);
                    using (var canvas = new SKCanvas(corrected))
                    {
                        canvas.Scale(1f, -1f);
                        canvas.Translate(0f, -src.Height);
                        canvas.DrawBitmap(src, 0f, 0f);
                    }
                    break;
                case 5: // Mirror horizontal and rotate 270
                    corrected = new SKBitmap(src.Height, src.Width, false);
                    using (var canvas = new SKCanvas(corrected))
                    {
                        canvas.Translate(src.Height, 0f);
                        canvas.RotateDegrees(90f);
                        canvas.Scale(1f, -1f);
                        canvas.Translate(0f, -src.Height);
                        canvas.DrawBitmap(src, 0f, 0f);
                    }
                    break;
                case 6: // Rotate 90
                    corrected = new SKBitmap(src.Height, src.Width, false);
                    using (var canvas = new SKCanvas(corrected))
                    {
                        // In case 6, a source point (x, y) is rotated to (-y, x) and then shifted
                        // to (Height - y, x), so the top-left source corner lands at the top-right
                        // of the new bitmap.
                        canvas.Translate(src.Height, 0f);
                        canvas.RotateDegrees(90f);
                        canvas.DrawBitmap(src, 0f, 0f);
                    }
                    break;
                case 7: // Mirror horizontal and rotate 90
                    corrected = new SKBitmap(src.Height, src.Width, false);
                    using (var canvas = new SKCanvas(corrected))
                    {
                        canvas.Translate(0f, src.Width);
                        canvas.RotateDegrees(270f);
                        canvas.Scale(1f, -1f);
                        canvas.Translate(0f, -src.Height);
                        canvas.DrawBitmap(src, 0f, 0f);
                    }
                    break;
                case 8: // Rotate 270
                    corrected = new SKBitmap(src.Height, src.Width, false);
                    using (var canvas = new SKCanvas(corrected))
                    {
                        // In case 8, a point (x, y) becomes (y, -x) after rotating and (y, Width -
                        // x) after the shift, so the top-left source corner lands at the
                        // bottom-left.
                        canvas.Translate(0f, src.Width);
                        canvas.RotateDegrees(270f);
                        canvas.DrawBitmap(src, 0f, 0f);
                    }
                    break;
                default:
                    // Values outside 1 to 8 leave the bitmap untouched and undisposed.
                    return src;
            }
            // The source is disposed only when a new bitmap was made. From then on, the caller
            // must use the returned bitmap.
            src.Dispose();
            return corrected;
        }

        private static async Task<string?> CopyImageAsync(string sourcePath, string newFileName)
        {
            // Blank inputs yield null without touching the file system.
            if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(newFileName))
                return null;

            var destinationPath = Path.Combine(DirectoryConst.CacheDirectory, newFileName);

            try
            {
                // Compression writes beside the source rather than in the cache. Its result is
                // then copied into the cache under newFileName, and the intermediate file is
                // removed.
                var compressedPath = await CompressImageAsync(sourcePath, 75, 2400, 2400).ConfigureAwait(false);
                if (compressedPath == null)
                {
                    // If compression failed, the original bytes are copied unchanged.
                    using var sourceStream = File.OpenRead(sourcePath);
                    using var destinationStream = File.Create(destinationPath);
                    await sourceStream.CopyToAsync(destinationStream).ConfigureAwait(false);
                }
                else
                {
                    using (var compressedStream = File.OpenRead(compressedPath))
                    using (var destinationStream = File.Create(destinationPath))
                    {
                        await compressedStream.CopyToAsync(destinationStream).ConfigureAwait(false);
                    }
                    if (File.Exists(compressedPath))
                        File.Delete(compressedPath);
                }
                return destinationPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error copying image: {ex.Message}");
                // Any read, write or delete failure is logged and reported as null rather than
                // thrown.
                return null;
            }
        }
    }
}
