/*
 * Hosts the main screen, which shows forms either as a carousel or as a grid and adapts its logo
 * and margins to screen orientation. Both form views are built once at construction and share the
 * page's binding context. UpdateCurrentView hands whichever view matches the view model's mode to
 * CurrentFormView. OnAppearing subscribes to display changes, applies view and layout, then starts
 * the view model, and OnDisappearing reverses this. The button and carousel handlers cast
 * BindingContext to MainPageViewModel and forward to it.
 */
using EvnoNex.ViewModels;
using EvnoNex.Models;
using EvnoNex.Helpers;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls;
using EvnoNex.Views;

namespace EvnoNex
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Both views are kept for the page's lifetime, so toggling the mode swaps between existing
        /// instances instead of rebuilding them; they remain null only if InitializeFormViews
        /// throws.
        /// </summary>
        private CarouselFormView? _carouselView;
        private GridFormView? _gridView;
        
        /// <summary>
        /// Pauses in milliseconds used by OnAppearing: the first runs before the view and layout
        /// are applied, the second before the view model's OnAppearing.
        /// </summary>
        private const int SHELL_NAVIGATION_DELAY_MS = 30;
        private const int VIEWMODEL_INIT_DELAY_MS = 20;

        public MainPage(MainPageViewModel viewModel)
        {
            try
            {
                InitializeComponent();
                // BindingContext is set before InitializeFormViews because the form views copy it
                // when created; a later assignment here would not reach them.
                BindingContext = viewModel;
                InitializeFormViews();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "MainPage.Constructor");
                // The exception is logged and rethrown, so a failed construction still propagates
                // to whoever creates the page.
                throw;
            }
        }

        public MainPage()
        {
            try
            {
                InitializeComponent();
                // The form views copy whatever BindingContext holds after InitializeComponent, and
                // the view is chosen only if that is already a MainPageViewModel.
                InitializeFormViews();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "MainPage.Constructor(parameterless)");
                throw;
            }
        }
        private void InitializeFormViews()
        {
            try
            {
                // This code assigns each view the page's BindingContext once, at creation; it does
                // not reassign it if the page's context changes later.
                _carouselView = new CarouselFormView { BindingContext = BindingContext };
                _gridView = new GridFormView { BindingContext = BindingContext };
                
                // Đặt view hiện tại dựa vào trạng thái của ViewModel
                var viewModel = BindingContext as MainPageViewModel;
                if (viewModel != null)
                {
                    UpdateCurrentView(viewModel);
                }
            }
            catch (Exception ex)
            {
                // Errors are printed and swallowed, so construction continues and the view fields
                // may stay null.
                Console.WriteLine($"Error initializing form views: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Because this is async void, no caller can observe an exception, so everything after the
        /// awaits is caught here.
        /// </summary>
        protected override async void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                
                // Đăng ký lắng nghe sự kiện thay đổi kích thước màn hình
                DeviceDisplay.Current.MainDisplayInfoChanged += OnMainDisplayInfoChanged;
                
                // Đảm bảo NavigationPage được thiết lập đúng
                await Task.Delay(SHELL_NAVIGATION_DELAY_MS);
                
                // Đặt hiển thị dựa trên ViewModel
                if (BindingContext is MainPageViewModel viewModel)
                {
                    // The view is chosen again on every appearance, so it matches the current mode
                    // even if the mode changed since construction.
                    UpdateCurrentView(viewModel);
                    // Layout is applied once here because MainDisplayInfoChanged only reports
                    // later changes, not the state at appearance.
                    UpdateLayoutForOrientation(); 
                    
                    // Thêm delay ngắn trước khi initialize ViewModel
                    await Task.Delay(VIEWMODEL_INIT_DELAY_MS);
                    viewModel.OnAppearing();
                }
                else
                {
                    Console.WriteLine("Warning: MainPageViewModel not set as BindingContext");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in MainPage.OnAppearing: {ex.Message}");
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");
            }
        }

        protected override void OnDisappearing()
        {
            try
            {
                // Removing the handler first means the display event no longer calls into this
                // page once it has left the screen. Pairing this with the subscription in
                // OnAppearing keeps handlers from piling up over repeated visits.
                DeviceDisplay.Current.MainDisplayInfoChanged -= OnMainDisplayInfoChanged;
                
                if (BindingContext is MainPageViewModel viewModel)
                {
                    viewModel.OnDisappearing();
                }

                base.OnDisappearing();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in MainPage.OnDisappearing: {ex.Message}");
            }
        }

        private void OnMainDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e)
        {
            try
            {
                if (BindingContext is MainPageViewModel viewModel)
                {
                    // The view model refreshes its orientation state before the page recomputes
                    // its own layout from the same display info.
                    viewModel.UpdateOrientationFromDisplay();
                    UpdateLayoutForOrientation();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in OnMainDisplayInfoChanged: {ex.Message}");
            }
        }

        private void OnStartButtonClicked(object sender, EventArgs e)
        {
            ((MainPageViewModel)BindingContext).StartNewForm(this);
        }

        // Chặn nút quay lại trên Android
        protected override bool OnBackButtonPressed()
        {
            // Trả về true để chặn hành động nhấn nút Back mặc định
            return true;
        }

        private void OnContinueButtonClicked(object sender, EventArgs e)
        {
            ((MainPageViewModel)BindingContext).ContinueForm();
        }

        private async void OnSyncButtonClicked(object sender, EventArgs e)
        {
            await ((MainPageViewModel)BindingContext).Sync();
        }

        private void OnCarouselPositionChanged(object sender, PositionChangedEventArgs e)
        {
            var viewModel = (MainPageViewModel)BindingContext;
            // Positions outside 0 to Count minus one are ignored. For example, with 3 items,
            // position 2 is stored and reported, while 3 or -1 leaves the view model untouched.
            if (e.CurrentPosition >= 0 && e.CurrentPosition < viewModel.FormItems.Count)
            {
                // The position is stored before OnCarouselPositionChanged runs, so that method
                // sees the new value.
                viewModel.CarouselPosition = e.CurrentPosition;
                viewModel.OnCarouselPositionChanged();
            }
        }

        private async void OnStartFormButtonClicked(object sender, EventArgs e)
        {
            // The button's own BindingContext is the FormItem of its row, which is different from
            // the page's BindingContext, the view model.
            if (sender is Button button && button.BindingContext is FormItem formItem)
            {
                await ((MainPageViewModel)BindingContext).StartForm(formItem);
            }
        }

        private async void OnContinueFormButtonClicked(object sender, EventArgs e)
        {
            if (sender is Button button && button.BindingContext is FormItem formItem)
            {
                await ((MainPageViewModel)BindingContext).ContinueForm(formItem);
            }
        }        private void OnToggleViewModeClicked(object sender, EventArgs e)
        {
            // Đổi chế độ hiển thị
            var viewModel = (MainPageViewModel)BindingContext;
            // The mode is toggled first so that UpdateCurrentView reads the new IsCarouselView
            // value.
            viewModel.ToggleViewMode();
            
            // Update current view based on new mode
            UpdateCurrentView(viewModel);
        }        private void UpdateCurrentView(MainPageViewModel viewModel)
        {
            try
            {
                // Update current form view type based on view mode
                if (viewModel.IsCarouselView)
                {
                    // The null-forgiving operator assumes InitializeFormViews succeeded; otherwise
                    // null is assigned.
                    viewModel.CurrentFormView = _carouselView!;
                }
                else
                {
                    viewModel.CurrentFormView = _gridView!;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating current view: {ex.Message}");
            }
        }

        private void UpdateLayoutForOrientation()
        {
            try
            {
                var (width, height, isLandscape) = GetDisplayDimensions();
                
                // Cập nhật giao diện cho màn hình thấp ở chế độ ngang
                if (isLandscape && height < 500)
                {
                    // This compact layout applies to landscape with a height under 500 units. For
                    // example, 2400 by 1080 pixels at density 2.75 gives about 873 by 393, so the
                    // logo is hidden and the margins shrink.
                    LogoImage.IsVisible = false;
                    MainGrid.Margin = new Thickness(0, 10, 0, 0);
                    ToggleViewButton.Margin = new Thickness(0, 0, 10, 5);
                    FormSelectionView.Margin = new Thickness(0, 0, 0, 10);
                }
                else
                {
                    // Both branches set the same four properties, so rotating back to portrait or
                    // to a taller landscape fully undoes the compact layout.
                    LogoImage.IsVisible = true;
                    MainGrid.Margin = new Thickness(0, 25, 0, 0);
                    ToggleViewButton.Margin = new Thickness(0, 0, 20, 10);
                    FormSelectionView.Margin = new Thickness(0, 0, 0, 60);
                }
                
                // Cập nhật cả hai view
                _carouselView?.UpdateLayoutForOrientation(isLandscape, height);
                // The grid view receives only the orientation, while the carousel also receives
                // the height.
                _gridView?.UpdateLayoutForOrientation(isLandscape);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating layout for orientation: {ex.Message}");
            }
        }

        private (double width, double height, bool isLandscape) GetDisplayDimensions()
        {
            var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
            // Pixels divided by density give device-independent units, the scale the 500 threshold
            // is compared against. Landscape requires width strictly greater than height, so a
            // square display counts as portrait.
            var width = displayInfo.Width / displayInfo.Density;
            var height = displayInfo.Height / displayInfo.Density;
            var isLandscape = width > height;
            return (width, height, isLandscape);
        }
    }
}
