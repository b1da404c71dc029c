/*
 * Shows a collection of form items and keeps it in step with a MainPageViewModel's selection. The
 * view remembers the bound view model in _viewModel so it can move its PropertyChanged handler
 * whenever the binding context changes. A change to SelectedFormItem, or the view's Loaded event,
 * scrolls the selected item to the center after a short delay. User taps update IsSelected on the
 * items and copy the item's name and version text into the view model, unless the view model
 * reports it is positioning. Start and continue buttons hand their own row's FormItem to the view
 * model's async methods, and orientation changes swap between a two-column grid and a
 * single-column list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using System.Linq;
using EvnoNex.Models;
using EvnoNex.ViewModels;
using System.ComponentModel;

namespace EvnoNex.Views
{
    public partial class GridFormView : ContentView
    {
        /// <summary>
        /// Holds the exact instance the handler was attached to, so the next binding context change
        /// can detach from that instance even though BindingContext already points elsewhere.
        /// </summary>
        private MainPageViewModel? _viewModel;

        public GridFormView()
        {
            try
            {
                InitializeComponent();
                
                // The first scroll is deferred to Loaded so it runs once the view is in the visual
                // tree rather than during construction.
                this.Loaded += OnLoaded;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error initializing GridFormView: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                // The error is logged and then rethrown, so whoever creates the view still sees
                // the failure.
                throw; // Re-throw to maintain the exception flow
            }
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            try
            {
                // Ensure proper layout on first display
                ScrollToSelectedItem();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in GridFormView.OnLoaded: {ex.Message}");
            }
        }

        /// <summary>
        /// Each call replaces the whole ItemsLayout object: true gives a two-column vertical
        /// GridItemsLayout, false a single-column LinearItemsLayout, both with 10-unit spacing.
        /// </summary>
        public void UpdateLayoutForOrientation(bool isLandscape)
        {
            try
            {
                // Update the layout if in landscape mode to show 2 items per row
                if (isLandscape)
                {
                    // In landscape, show 2 items per row
                    FormCollectionView.ItemsLayout = new GridItemsLayout(2, ItemsLayoutOrientation.Vertical)
                    {
                        HorizontalItemSpacing = 10,
                        VerticalItemSpacing = 10
                    };
                }
                else
                {
                    // In portrait, show 1 item per row
                    FormCollectionView.ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
                    {
                        ItemSpacing = 10
                    };
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating grid layout for orientation: {ex.Message}");
            }
        }

        protected override void OnBindingContextChanged()
        {
            try
            {
                base.OnBindingContextChanged();

                // Unsubscribe first to avoid duplicate handlers
                if (_viewModel is MainPageViewModel viewModel)
                {
                    // Detaching from the previous view model first means a context that is set
                    // again never ends up with the handler attached twice.
                    viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                }

                // Subscribe to current binding context
                if (BindingContext is MainPageViewModel newViewModel)
                {
                    newViewModel.PropertyChanged += OnViewModelPropertyChanged;
                }
                // Stored after subscribing; when the new context is not a MainPageViewModel this
                // becomes null and no handler stays attached.
                _viewModel = BindingContext as MainPageViewModel;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in GridFormView.OnBindingContextChanged: {ex.Message}");
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Only SelectedFormItem changes lead to a scroll; every other property change is
                // ignored.
                if (e.PropertyName == nameof(MainPageViewModel.SelectedFormItem))
                    ScrollToSelectedItem();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnViewModelPropertyChanged: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing when there is no selected item. The animation choice is captured before the
        /// 100 ms delay, but the item scrolled to is read from the view model when the delay ends,
        /// so a newer selection made in between wins.
        /// </summary>
        private void ScrollToSelectedItem()
        {
            try
            {
                // Get view model
                if (BindingContext is MainPageViewModel viewModel && viewModel.SelectedFormItem != null)
                {
                    // Check if we're in the middle of positioning to avoid animation
                    bool shouldAnimate = !viewModel.IsPositioning;
                    
                    // Use a delayed dispatch to ensure the UI has fully updated
                    Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), () =>
                    {
                        // This inner try is needed because the callback runs later on the
                        // dispatcher, outside the outer try block.
                        try
                        {
                            FormCollectionView.ScrollTo(
                                viewModel.SelectedFormItem,
                                position: ScrollToPosition.Center,
                                animate: shouldAnimate);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error scrolling to selected item: {ex.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ScrollToSelectedItem: {ex.Message}");
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (BindingContext is MainPageViewModel viewModel)
                {
                    // Skip processing if we're in positioning mode
                    if (viewModel.IsPositioning)
                    {
                        // While positioning, the tap is dropped entirely, so IsSelected flags and
                        // view model fields keep their earlier values.
                        Console.WriteLine("GridFormView: Skipping selection change during positioning");
                        return;
                    }

                    // Handle selection changed
                    if (e.CurrentSelection.FirstOrDefault() is FormItem selectedItem)
                    {
                        // Clear selection on other items
                        foreach (var item in viewModel.FormItems)
                        {
                            // Only items equal to the tapped one end up flagged; tapping the third
                            // of five distinct items leaves one true and four false.
                            item.IsSelected = item == selectedItem;
                        }

                        // Update view model
                        viewModel.SelectedFormItem = selectedItem;
                        // Name and VersionText are copied into separate view model properties
                        // besides the item itself.
                        viewModel.SelectedItem = selectedItem.Name;
                        viewModel.VersionText = selectedItem.VersionText;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnSelectionChanged: {ex.Message}");
            }
        }

        private async void OnStartFormButtonClicked(object sender, EventArgs e)
        {
            try
            {
                // The button's own BindingContext is the FormItem of its row, which is how the
                // handler knows which form to start.
                if (sender is Button button && button.BindingContext is FormItem formItem && BindingContext is MainPageViewModel viewModel)
                {
                    // This is an async void handler, so failures from StartForm are caught and
                    // logged here because no caller could observe them.
                    await viewModel.StartForm(formItem);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnStartFormButtonClicked: {ex.Message}");
            }
        }

        private async void OnContinueFormButtonClicked(object sender, EventArgs e)
        {
            try
            {
                // Same pattern as the start button: the pressed button's row item is passed to
                // ContinueForm, and any failure is logged.
                if (sender is Button button && button.BindingContext is FormItem formItem && BindingContext is MainPageViewModel viewModel)
                {
                    await viewModel.ContinueForm(formItem);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnContinueFormButtonClicked: {ex.Message}");
            }
        }
    }
}
