/*
 * Code-behind for a carousel of form items that passes its events to a MainPageViewModel found in
 * BindingContext. Orientation changes go to the view model first, and then the top margin of
 * CarouselContainer is set. User swipes write the position and selected item into the view model,
 * unless the view model reports that it is moving the carousel itself. The Start and Continue
 * buttons take their FormItem from the button's own binding context and await the matching
 * view-model method. Every handler logs exceptions and swallows them, except the constructor.
 */
using EvnoNex.Models;
using EvnoNex.ViewModels;
using System;

namespace EvnoNex.Views
{
    public partial class CarouselFormView : ContentView
    {
        public CarouselFormView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // Handle any exceptions during initialization
                Console.WriteLine($"Error initializing CarouselFormView: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                // A bare throw keeps the original stack trace, so construction fails instead of
                // returning a view whose named elements were never created.
                throw; // Re-throw to see the actual error
            }
        }

        // Handles orientation changes
        public void UpdateLayoutForOrientation(bool isLandscape, double height)
        {
            try
            {
                // First update the context
                if (this.BindingContext is MainPageViewModel vm)
                {
                    // If BindingContext is not a MainPageViewModel, only the margin below changes.
                    // For example, landscape at height 450 gives a top margin of 5, landscape at
                    // 600 gives 10, and portrait gives 30 at any height.
                    vm.UpdateOrientation(isLandscape);
                }
                
                // Then adjust the layout
                if (isLandscape && height < 500)
                {
                    // Small landscape screen, reduce margins
                    this.CarouselContainer.Margin = new Thickness(0, 5, 0, 0);
                }
                else if (isLandscape)
                {
                    // Regular landscape, adjust margins
                    this.CarouselContainer.Margin = new Thickness(0, 10, 0, 0);
                }
                else
                {
                    // Portrait mode, standard margins
                    this.CarouselContainer.Margin = new Thickness(0, 30, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so a failed layout update leaves the previous margin
                // in place.
                Console.WriteLine($"Error updating carousel layout for orientation: {ex.Message}");
            }
        }

        private void OnCarouselPositionChanged(object sender, PositionChangedEventArgs e)
        {
            try
            {
                if (this.BindingContext is MainPageViewModel vm)
                {
                    // Skip if we're currently programmatically setting the carousel position
                    if (vm.IsPositioning)
                    {
                        // Programmatic moves raise this event too, and returning here keeps them
                        // from writing position and selection back into the view model.
                        Console.WriteLine("CarouselFormView: Skipping position change during positioning");
                        return;
                    }
                    
                    int itemCount = vm.FormItems.Count;
                    
                    // The bounds check guards the FormItems indexer. With 3 items, position 3 or
                    // -1 is logged with range "0-2", and with no items the log says "empty
                    // collection".
                    if (e.CurrentPosition >= 0 && e.CurrentPosition < itemCount)
                    {
                        // Update the position index
                        vm.CarouselPosition = e.CurrentPosition;
                        
                        // Get the form item and update selection
                        FormItem selectedItem = vm.FormItems[e.CurrentPosition];
                        
                        // Only update SelectedFormItem if it's actually different
                        if (vm.SelectedFormItem != selectedItem)
                        {
                            // The setter is skipped when the item at this position is already the
                            // selected one.
                            vm.SelectedFormItem = selectedItem;
                        }
                        
                        // Update per-position values
                        vm.OnCarouselPositionChanged();
                    }
                    else
                    {
                        // Log out-of-bounds position
                        var message = itemCount > 0 ? $"0-{itemCount-1}" : "empty collection";
                        Console.WriteLine($"Warning: Carousel position {e.CurrentPosition} is out of range ({message})");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catch any exceptions to prevent app crashes
                Console.WriteLine($"Error in OnCarouselPositionChanged: {ex.Message}");
            }
        }

        private async void OnStartFormButtonClicked(object? sender, EventArgs e)
        {
            try
            {
                // The form comes from the pressed button's BindingContext rather than from
                // SelectedFormItem, so the action applies to the item the button belongs to.
                if (sender is Button button && button.BindingContext is FormItem formItem)
                {
                    if (this.BindingContext is MainPageViewModel vm)
                    {
                        // In this async void handler, a failure from StartForm is caught below
                        // instead of escaping the event.
                        await vm.StartForm(formItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnStartFormButtonClicked: {ex.Message}");
            }
        }

        private async void OnContinueFormButtonClicked(object? sender, EventArgs e)
        {
            try
            {
                if (sender is Button button && button.BindingContext is FormItem formItem)
                {
                    if (this.BindingContext is MainPageViewModel vm)
                    {
                        // Resumes the form through ContinueForm, using the same lookup and error
                        // handling as the Start button.
                        await vm.ContinueForm(formItem);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnContinueFormButtonClicked: {ex.Message}");
            }
        }
    }
}
