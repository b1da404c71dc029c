/*
 * Settings screen code-behind that passes page appearance, sync clicks and setting taps to a
 * SettingViewModel, and hosts a login sheet on top of MainGrid. Tapping the server-connection item
 * builds the sheet once, adds it to the grid through the dispatcher, and gives it a fresh
 * LoginViewModel from the app's service container each time it opens. The sheet is dismissed
 * either through its LoginCompleted event or by a tap on the background overlay. Both paths hide
 * the overlay and call the view model's OnAppearing again to reload its state.
 */
using EvnoNex.Models;
using EvnoNex.Resources.Localization;
using EvnoNex.ViewModels;
using EvnoNex.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using System;
using System.Linq;

namespace EvnoNex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingPage : ContentPage
{
    /// <summary>
    /// Null until the first server-connection tap, then reused for every later opening.
    /// </summary>
    private LoginSheetFragment _loginSheet;

	public SettingPage(SettingViewModel vm)
	{
		InitializeComponent();
		BindingContext = vm;
	}

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is SettingViewModel vm) await vm.OnAppearing();
    }

    private async void OnSyncButtonClicked(object sender, EventArgs e)
    {
        var viewModel = (SettingViewModel)BindingContext;
        await viewModel.Sync();
    }

    private async void OnSettingSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not CollectionView collectionView)
            return;

        // An empty selection or a non-SettingItem gives null and goes straight to the reset.
        // Clearing SelectedItem raises this handler again with an empty selection, which ends here
        // harmlessly.
        var selectedSetting = e.CurrentSelection.FirstOrDefault() as SettingItem;
        if (selectedSetting is not null)
        {
            switch (selectedSetting.Type)
            {
                case SettingItemType.ServerConnection:
                    CreateLoginSheet();
                    ShowLoginSheet();
                    break;
                default:
                    var vm = (SettingViewModel)BindingContext;
                    await vm.NavigateToSetting(selectedSetting);
                    break;
            }
        }

        // Reset the selection
        collectionView.SelectedItem = null;
    }

    private void CreateLoginSheet()
    {
        // This guard keeps a single sheet and a single LoginCompleted subscription, so completion
        // is not handled twice.
        if (_loginSheet == null)
        {
            // Create the sheet fragment
            _loginSheet = new LoginSheetFragment();

            // Subscribe to completion event
            _loginSheet.LoginCompleted += OnLoginCompleted;

            // Keep it hidden until shown
            _loginSheet.IsVisible = false;
            _loginSheet.IsEnabled = false;
            _loginSheet.ZIndex = 10; // Ensure it's on top

            // The add is queued rather than run inline, so ShowLoginSheet may set the visibility
            // flags before the sheet is in the grid. Those flags still apply once it is added.
            Application.Current.Dispatcher.Dispatch(() =>
            {
                MainGrid.Add(_loginSheet);
            });
        }
    }

    private void ShowLoginSheet()
    {
        if (_loginSheet != null)
        {
            // Get required services
            var portalApiService = Application.Current.Handler.MauiContext.Services.GetRequiredService<EvnoNex.Services.Interfaces.IPortalApiService>();
            var authService = Application.Current.Handler.MauiContext.Services.GetRequiredService<EvnoNex.Services.Interfaces.IAuthenticationStateService>();
            var envService = Application.Current.Handler.MauiContext.Services.GetRequiredService<EvnoNex.Services.IEnvironmentApiService>();

            // Create new viewmodel for this session
            var loginViewModel = new LoginViewModel(portalApiService, authService, envService);

            // Set the viewmodel
            _loginSheet.SetViewModel(loginViewModel);

            // Show background overlay
            BackgroundOverlay.IsVisible = true;

            // Show the sheet fragment
            _loginSheet.IsVisible = true;
            _loginSheet.IsEnabled = true;
        }
    }

    private async void OnLoginCompleted(object sender, EventArgs e)
    {
        // Hide background overlay
        BackgroundOverlay.IsVisible = false;

        // Refresh the setting page to show logged-in state
        var viewModel = (SettingViewModel)BindingContext;
        await viewModel.OnAppearing();
    }

    private void OnBackgroundOverlayTapped(object sender, EventArgs e)
    {
        // Close the login sheet if it's open
        if (_loginSheet != null && _loginSheet.IsVisible)
        {
            _loginSheet.IsVisible = false;
            _loginSheet.IsEnabled = false;
            BackgroundOverlay.IsVisible = false;

            // Refresh the settings page
            var viewModel = (SettingViewModel)BindingContext;
            // This call is not awaited, so the tap handler returns before the refresh finishes.
            viewModel.OnAppearing();
        }
    }
}
