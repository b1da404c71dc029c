// Stand-in for CommunityToolkit.Maui's SpeechToText: listening hears nothing by itself; a test delivers the
// recognition results the recognizer would raise.
using System.Globalization;

namespace CommunityToolkit.Maui.Media
{
    public static class SpeechToText
    {
        public static SpeechToTextImplementation Default { get; } = new();
    }

    public sealed class SpeechToTextImplementation
    {
        public event EventHandler<SpeechToTextRecognitionResultUpdatedEventArgs>? RecognitionResultUpdated;
        public event EventHandler<SpeechToTextRecognitionResultCompletedEventArgs>? RecognitionResultCompleted;

        /// <summary>What the user answers to the microphone permission request (default: granted).</summary>
        public bool PermissionGranted { get; set; } = true;

        public bool IsListening { get; private set; }

        public Task<bool> RequestPermissions(CancellationToken cancellationToken = default) => Task.FromResult(PermissionGranted);

        public Task StartListenAsync(SpeechToTextOptions options, CancellationToken cancellationToken = default)
        {
            IsListening = true;
            return Task.CompletedTask;
        }

        public Task StopListenAsync(CancellationToken cancellationToken = default)
        {
            IsListening = false;
            return Task.CompletedTask;
        }

        /// <summary>What the recognizer does on hearing part of a sentence.</summary>
        public void SendRecognitionResultUpdated(string text) =>
            RecognitionResultUpdated?.Invoke(this, new SpeechToTextRecognitionResultUpdatedEventArgs(text));

        /// <summary>What the recognizer does at the end of a sentence (or on failure): listening stops.</summary>
        public void SendRecognitionResultCompleted(SpeechToTextResult result)
        {
            IsListening = false;
            RecognitionResultCompleted?.Invoke(this, new SpeechToTextRecognitionResultCompletedEventArgs(result));
        }
    }

    public class SpeechToTextOptions
    {
        public required CultureInfo Culture { get; init; }
        public bool ShouldReportPartialResults { get; init; }
    }

    public record SpeechToTextResult(string? Text, Exception? Exception)
    {
        public bool IsSuccessful => Exception == null;
    }

    public class SpeechToTextRecognitionResultUpdatedEventArgs : EventArgs
    {
        public SpeechToTextRecognitionResultUpdatedEventArgs(string recognitionResult) => RecognitionResult = recognitionResult;

        public string RecognitionResult { get; }
    }

    public class SpeechToTextRecognitionResultCompletedEventArgs : EventArgs
    {
        public SpeechToTextRecognitionResultCompletedEventArgs(SpeechToTextResult recognitionResult) => RecognitionResult = recognitionResult;

        public SpeechToTextResult RecognitionResult { get; }
    }
}
