/*
 * Lets a ranking question be reordered by drag and drop: each drag carries its item's bound data
 * under a fixed key, and drops go to the shared survey view model.
 */
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls;

namespace EvnoNex.Views.Questions;

public partial class RankQuestion : ContentView
{
 

    public RankQuestion(ViewModels.SurveyViewModel viewModel)
    {
        InitializeComponent();
        // OnDrop casts this back to SurveyViewModel, so it must stay set.
        BindingContext = viewModel;
    }
    private void OnDragStarting(object sender, DragStartingEventArgs e)
    {
        // Only drags from inside a Border carry data, namely that border's bound item.
        if (sender is DragGestureRecognizer recognizer && recognizer.Parent is Border border)
        {
            var item = border.BindingContext;
            if (item != null)
            {
                e.Data.Properties.Add("DraggedItem", item);
            }
        }
    }
    private void OnDrop(object sender, DropEventArgs e)
    {
        ((ViewModels.SurveyViewModel)BindingContext).DragEventResult(sender, e);
    }
}
