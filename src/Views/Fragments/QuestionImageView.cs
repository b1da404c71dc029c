using EvnoNex.Models;
using EvnoNex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace EvnoNex.Views.Fragments;

/// <summary>
/// The illustration image of the question in its BindingContext, downloaded by the QuestionImageService;
/// hidden when the question has none.
/// </summary>
public class QuestionImageView : ContentView
{
    private readonly Image _image = new() { HeightRequest = 200, Margin = new Thickness(0, 10) };

    public QuestionImageView()
    {
        Content = _image;
        IsVisible = false;
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        var imageId = (BindingContext as QuestionModel)?.GetImageInfo().ImageId;
        var questionImages = Application.Current?.Handler?.MauiContext?.Services.GetService<IQuestionImageService>();
        IsVisible = imageId.HasValue && questionImages?.QuestionImageExists(imageId.Value) == true;
        _image.Source = IsVisible ? ImageSource.FromFile(questionImages!.GetQuestionImagePath(imageId!.Value)) : null;
    }
}
