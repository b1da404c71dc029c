using System;

namespace EvnoNex.Resources.Constant
{
    /// <summary>
    /// Performance-related constants for optimization
    /// </summary>
    public static class PerformanceConst
    {
        /// <summary>
        /// Timeout constants for various operations
        /// </summary>
        public static class Timeouts
        {
            /// <summary>
            /// Camera operation timeout
            /// </summary>
            public static readonly TimeSpan CAMERA_OPERATION_TIMEOUT = TimeSpan.FromMinutes(2);

            /// <summary>
            /// File picker timeout
            /// </summary>
            public static readonly TimeSpan FILE_PICKER_TIMEOUT = TimeSpan.FromMinutes(2);

            /// <summary>
            /// HTTP client timeout
            /// </summary>
            public static readonly TimeSpan HTTP_CLIENT_TIMEOUT = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Image processing constants
        /// </summary>
        public static class Image
        {
            /// <summary>
            /// Maximum image dimension before resizing (in pixels)
            /// </summary>
            public const int MAX_IMAGE_DIMENSION = 2048;

            /// <summary>
            /// Default image quality for compression (0-100)
            /// </summary>
            public const int JPEG_QUALITY = 90;

            /// <summary>
            /// Buffer size for file operations
            /// </summary>
            public const int DEFAULT_BUFFER_SIZE = 81920; // 80KB
        }
    }
}
