/*
 * A survey's text answer view that passes editor changes to the SurveyViewModel and can fill the
 * editor with speech-to-text. The voice button toggles listening: starting asks for permission,
 * saves the current text, subscribes to recognizer events and starts the recognizer. Each
 * recognition update rewrites the editor as the saved text plus the recognized text.
 * ResetVoiceButton unsubscribes, clears the state and restores the mic button, and it runs on
 * completion, on stop, on failure and on detach. Typing a newline submits the answer by stripping
 * line breaks, hiding the keyboard and stopping any listening.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Platform;
using CommunityToolkit.Maui.Media;
using EvnoNex.ViewModels;

namespace EvnoNex.Views.Questions;

public partial class TextQuestion : ContentView
{
    /// <summary>
    /// Set only after StartListenAsync returns, and cleared by ResetVoiceButton; it chooses between
    /// start and stop in VoiceButtonClicked.
    /// </summary>
    private bool _isListening;
    /// <summary>
    /// Blocks OnTextChanged from reacting to its own rewrite of the editor text.
    /// </summary>
    private bool _isUpdatingText;
    private readonly SpeechToTextOptions speechToTextOptions = new()
    {
        Culture = System.Globalization.CultureInfo.CurrentCulture,
        ShouldReportPartialResults = true
    };
    /// <summary>
    /// Prefix for recognized speech; each update replaces the editor with this prefix plus the
    /// latest result instead of appending repeatedly.
    /// </summary>
    private string _existingText = string.Empty;

    public TextQuestion(SurveyViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        // Focus on the editor when the page is loaded
        this.Loaded += TextQuestion_Loaded;
    }

    private void TextQuestion_Loaded(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TextEditor.Text))
        {
            TextEditor.Focus();
        }
    }

    public void ChangeResult(string text)
    {
        // A null leaves the editor unchanged.
        if (text == null) return;
        TextEditor.Text = text;
    }

    private async void VoiceButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            if (!_isListening)
            {
                if (!await SpeechToText.Default.RequestPermissions())
                    return;

                // For example, "Hello" becomes "Hello ", so the speech "world" gives "Hello
                // world"; an empty editor gets no leading space.
                _existingText = TextEditor.Text ?? string.Empty;
                if (!string.IsNullOrEmpty(_existingText) && !_existingText.EndsWith(" "))
                    _existingText += " ";

                // The handlers are detached in ResetVoiceButton, so a later start does not
                // subscribe them twice.
                SpeechToText.Default.RecognitionResultUpdated += OnRecognitionResultUpdated;
                SpeechToText.Default.RecognitionResultCompleted += OnRecognitionResultCompleted;

                await SpeechToText.Default.StartListenAsync(speechToTextOptions);

                _isListening = true;
                VoiceButton.ImageSource = "stop_24dp_e3e3e3.png";
                VoiceButton.BackgroundColor = Colors.Red;
            }
            else
            {
                await StopListening();
            }
        }
        catch (Exception)
        {
            // A failed permission request, a failed start or a failed stop restores the idle
            // state.
            await ResetVoiceButton();
        }
    }

    private void OnRecognitionResultUpdated(object? sender, SpeechToTextRecognitionResultUpdatedEventArgs e)
    {
        // The editor is a UI control, so the update is posted to the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            string newText = _existingText + e.RecognitionResult;
            ChangeResult(newText);
        });
    }

    private void OnRecognitionResultCompleted(object? sender, SpeechToTextRecognitionResultCompletedEventArgs e)
    {
        // A failed result without an exception still keeps its text. A failure with an exception
        // leaves the last partial update in place, and in every case the button is reset.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Si le résultat est partiellement réussi même en cas d'erreur
            if (e.RecognitionResult is not null &&
                e.RecognitionResult.IsSuccessful == false &&
                e.RecognitionResult.Exception == null)
            {
                // Utiliser le texte partiel s'il existe
                string partialText = _existingText + e.RecognitionResult.Text;
                ChangeResult(partialText);
            }
            else if (e.RecognitionResult?.IsSuccessful == true)
            {
                string successText = _existingText + e.RecognitionResult.Text;
                ChangeResult(successText);
            }

            await ResetVoiceButton();
        });
    }

    private async Task StopListening()
    {
        try
        {
            await SpeechToText.Default.StopListenAsync();
            await ResetVoiceButton();
        }
        catch (Exception)
        {
            await ResetVoiceButton();
        }
    }

    private async Task ResetVoiceButton()
    {
        SpeechToText.Default.RecognitionResultUpdated -= OnRecognitionResultUpdated;
        SpeechToText.Default.RecognitionResultCompleted -= OnRecognitionResultCompleted;
        _isListening = false;
        _existingText = string.Empty;
        VoiceButton.ImageSource = "mic_24dp.png";
        VoiceButton.BackgroundColor = Colors.LightGray;
        await Task.CompletedTask;
    }

    private async void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingText) return;

        ((SurveyViewModel)BindingContext).ResultChanged(sender, e);

        // A newline acts as submit: "Yes\n" becomes "Yes". The view model is then notified a
        // second time with the cleaned text.
        if (!string.IsNullOrEmpty(e.NewTextValue) && e.NewTextValue.Contains('\n'))
        {
            _isUpdatingText = true;
            TextEditor.Text = e.NewTextValue.Replace("\n", "").Replace("\r", "");
            _isUpdatingText = false;
            ((SurveyViewModel)BindingContext).ResultChanged(sender, new TextChangedEventArgs(e.NewTextValue, TextEditor.Text));
            TextEditor.Unfocus();
            _ = TextEditor.HideKeyboardAsync();

            if (_isListening)
                await StopListening();
        }
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // A null Handler means the view is detached, so listening is stopped in the background and
        // errors are ignored.
        if (Handler == null && _isListening)
        {
            Task.Run(async () =>
            {
                try
                {
                    await SpeechToText.Default.StopListenAsync();
                    await ResetVoiceButton();
                }
                catch (Exception) { }
            });
        }
    }
}
