using EvnoNex.ViewModels;

namespace EvnoNex.Views;

/// <summary>The settings page's bottom sheet to log in to the portal, or out; it hides itself once done.</summary>
public partial class LoginSheetFragment : ContentView
{
    public LoginSheetFragment()
    {
        InitializeComponent();
    }

    public event EventHandler? LoginCompleted;

    private LoginViewModel ViewModel => (LoginViewModel)BindingContext!;

    /// <summary>A new session: the fields start empty, as the new view model's values are.</summary>
    public void SetViewModel(LoginViewModel viewModel)
    {
        BindingContext = viewModel;
        UsernameEntry.Text = PasswordEntry.Text = string.Empty;
    }

    private void OnUsernameChanged(object? sender, TextChangedEventArgs e) => ViewModel.Username.Value = e.NewTextValue;

    private void OnPasswordChanged(object? sender, TextChangedEventArgs e) => ViewModel.Password.Value = e.NewTextValue;

    private async void OnLoginClicked(object? sender, EventArgs e)
    {
        if (await ViewModel.LoginAsync())
            Complete();
    }

    private async void OnLogoutClicked(object? sender, EventArgs e)
    {
        await ViewModel.LogoutAsync();
        Complete();
    }

    private void Complete()
    {
        IsVisible = false;
        IsEnabled = false;
        LoginCompleted?.Invoke(this, EventArgs.Empty);
    }
}
