using EvnoNex.ViewModels;
using Microsoft.Maui.Devices;

namespace EvnoNex.Views.SettingPages;

public partial class LicenseSpringPage : ContentPage
{
    // Flag to prevent loop when we update Entry in code
    private bool _isSettingKeyProgrammatically = false;

    public LicenseSpringPage(LicenseSpringViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removed again in OnDisappearing; without that pair each appearance adds another handler,
        // and the static display event keeps the page reachable.
        DeviceDisplay.Current.MainDisplayInfoChanged += OnMainDisplayInfoChanged;
        UpdateLayoutForOrientation();

        if (this.BindingContext is LicenseSpringViewModel vm)
        {
            // Same pairing as the display event: an unmatched subscription would run these
            // handlers once more for every later appearance.
            vm.KeyPartsChanged += OnKeyPartsChanged;
            vm.ValidationSuccessful += OnValidationSuccessful;
        }

        //We split the key into parts if we have one
        if (this.BindingContext is LicenseSpringViewModel viewModel && !string.IsNullOrEmpty(viewModel.Key))
        {
            // The stored key carries hyphens, e.g. "ABCD-EFGH-IJKL-MNOP"; without them it must be
            // exactly 16 characters to fill the four entries.
            var key = viewModel.Key.Replace("-", "");
            var res = key.PadRight(16);

            // Only a complete key refills the entries and a partial one is dropped. "AB" typed
            // alone is stored as "AB  -    -    -", which is 12 characters without hyphens, so it
            // is cleared.
            if (key.Length != 16)
            {
                viewModel.Key = "";
                
                return;
            }

            string[] parts = new string[]
            {
                res.Substring(0,4).TrimEnd(),
                res.Substring(4,4).TrimEnd(),
                res.Substring(8,4).TrimEnd(),
                res.Substring(12,4).TrimEnd()
            };

            // Goes through the same handler as the view model's event, so the flag keeps
            // Entry_TextChanged from rewriting Key or moving focus.
            OnKeyPartsChanged(parts);
        }
    }

    /// <summary>
    ///  Handles the orientation change event to update the layout
    /// </summary>
    private void OnMainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
    {
        UpdateLayoutForOrientation();
    }

    /// <summary>
    /// Updates the layout based on the current display orientation.
    /// </summary>
    private void UpdateLayoutForOrientation()
    {
        var displayInfo = DeviceDisplay.Current.MainDisplayInfo;

        // Paysage
        if (displayInfo.Width > displayInfo.Height)
        {
            
            logoImage.IsVisible = false;
            unlockImage.IsVisible = false;
            nextButton.Margin = new Thickness(0);
        }
        else
        {
            logoImage.IsVisible = true;
            unlockImage.IsVisible = true;
            logoImage.Margin = new Thickness(0, 50, 0, 30);
            logoImage.HeightRequest = 75;
            nextButton.Margin = new Thickness(20);
            unlockImage.HeightRequest = 175;
        }
    }


    /// <summary>
    /// When the user press back button (android), our ViewModel handles navigation
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // Both branches return true, so the platform never pops this page itself; OnBackAsync is
        // started without waiting for it.
        if (BindingContext is LicenseSpringViewModel vm)
        {
            vm.OnBackAsync();
            return true;
        }
        return true;
    }

    /// <summary>
    /// Navigate back to the previous page when validation is successful
    /// </summary>
    private async void OnValidationSuccessful()
    {
        await Shell.Current.GoToAsync("..");
    }

    private void OnKeyPartsChanged(string[] parts)
    {
        // While set, Entry_TextChanged ignores the changes. The finally block clears it even if an
        // assignment throws, because otherwise every later keystroke would be ignored.
        _isSettingKeyProgrammatically = true;
        try
        {
            firstEntry.Text = parts[0];
            secondEntry.Text = parts[1];
            thirdEntry.Text = parts[2];
            fourthEntry.Text = parts[3];
        }
        finally
        {
            _isSettingKeyProgrammatically = false;
        }
    }

    /// <summary>
    /// Handles text changes in the entry fields, filters invalid characters, and manages focus navigation.
    /// </summary>
    private void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isSettingKeyProgrammatically)
            return;

        var vm = (LicenseSpringViewModel)BindingContext;

        switch (e)
        {
            // Typing, or text that stays empty. A field that goes from non-empty to empty falls to
            // the next case instead.
            case { NewTextValue: { } newText } when !string.IsNullOrEmpty(newText) || string.IsNullOrEmpty(e.OldTextValue):
            {
                if (newText != null)
                {
                    // Uppercase, drop '.' and ',', then keep four characters: "ab.cde" becomes
                    // "ABCD".
                    var newValue = newText.ToUpper();
                    // Filtre simple : enlève . et ,
                    newValue = new string(newValue.Where(c => c != '.' && c != ',').ToArray());
                    // Any edit hides an error that is showing.
                    if (vm.ErrorOpacity != 0)
                        vm.ToggleErrorVisibility();
                    // Limite à 4 caractères
                    if (newValue.Length > 4)
                        newValue = newValue.Substring(0, 4);

                    ((Entry)sender).Text = newValue;
                    // Assigning Text raises TextChanged again with the cleaned value; that nested
                    // pass has nothing left to change, so it stops there.
                    UpdateKey();

                    //If we complete the entry, we go to the next one
                    if (((Entry)sender).Text.Length >= 4)
                    {
                        // The fourth entry has no next one and keeps focus.
                        FocusNextOne((Entry)sender);
                    }
                }

                break;
            }
            
            // The field was just emptied: store the shorter key and step back, except from the
            // first entry.
            case { NewTextValue: var newText, OldTextValue: var oldValue } when string.IsNullOrEmpty(newText) && !string.IsNullOrEmpty(oldValue):
                UpdateKey();
                FocusPreviousOne((Entry)sender);
                break;
        }
    }

    /// <summary>
    /// Updates the Key property of the view model by concatenating the text from all four Entry controls with hyphens between segments.
    /// Ensures each segment is padded to four characters and truncated if necessary.
    /// </summary>
    /// <remarks>
    /// This method is typically used to update the license key in a viewmodel whenever the user
    /// changes the text in any of the four entry fields. It guarantees that the resulting key string is
    /// consistently formatted as four hyphen-separated segments, each containing up to four characters.
    /// </remarks>
    private void UpdateKey()
    {
        var vm = (LicenseSpringViewModel)BindingContext;
        
        // Récupère les 4 cases
        var part1 = firstEntry.Text?.PadRight(4, ' ') ?? "    ";
        // An entry with no text counts as four spaces, so every segment keeps its place in the
        // key.
        var part2 = secondEntry.Text?.PadRight(4, ' ') ?? "    ";
        var part3 = thirdEntry.Text?.PadRight(4, ' ') ?? "    ";
        var part4 = fourthEntry.Text?.PadRight(4, ' ') ?? "    ";
        
        // S’assurer qu’on a bien 4 caractères par segment
        part1 = part1.Length > 4 ? part1.Substring(0, 4) : part1;
        part2 = part2.Length > 4 ? part2.Substring(0, 4) : part2;
        part3 = part3.Length > 4 ? part3.Substring(0, 4) : part3;
        part4 = part4.Length > 4 ? part4.Substring(0, 4) : part4;

        // Only trailing spaces go: "ABCD", "EF" and two empty entries give "ABCD-EF  -    -".
        // Inner padding stays, so segment n always starts at index 5(n-1).
        vm.Key = $"{part1}-{part2}-{part3}-{part4}".TrimEnd();
    }

    /// <summary>
    /// Sets focus to the next entry control in the sequence, depending on which entry is currently selected.
    /// </summary>
    /// <remarks>
    /// If the current entry has focus, this method moves focus forward to the next entry in the order:
    /// FirstEntry → SecondEntry → ThirdEntry → FourthEntry. If FourthEntry is focused, focus remains
    /// unchanged. This enables sequential navigation through a set of entry controls.
    /// </remarks>
    private void FocusNextOne(Entry entry)
    {
        if (entry == firstEntry) secondEntry.Focus();
        else if (entry == secondEntry) thirdEntry.Focus();
        else if (entry == thirdEntry) fourthEntry.Focus();
    }

    /// <summary>
    /// Moves the focus to the previous entry control in the sequence, depending on which entry is currently selected.
    /// </summary>
    private void FocusPreviousOne(Entry entry)
    {
        if (entry == fourthEntry) thirdEntry.Focus();
        else if (entry == thirdEntry) secondEntry.Focus();
        else if (entry == secondEntry) firstEntry.Focus();
    }

    /// <summary>
    /// Handles the event when the user clicks the "Next" button.
    /// </summary>
    private async void Button_Clicked(object sender, EventArgs e)
    {
        var viewModel = (LicenseSpringViewModel)BindingContext;

        // Validate the license key
        var result = await viewModel.ValidateLicense();

        //if license is valid we go back
        if (result)
            OnValidationSuccessful();
        else
            viewModel.ShowModal(EvnoNex.Resources.Localization.AppResources.CheckLicenseNumber);
    }

    private void OnModalBackgroundTapped(object sender, EventArgs e)
    {
        // Close the modal when tapping outside
        var viewModel = (LicenseSpringViewModel)BindingContext;
        viewModel.HideModal();
    }
    
    private void OnModalCloseClicked(object sender, EventArgs e)
    {
        // Close the modal
        var viewModel = (LicenseSpringViewModel)BindingContext;
        viewModel.HideModal();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        DeviceDisplay.Current.MainDisplayInfoChanged -= OnMainDisplayInfoChanged;
        if (this.BindingContext is LicenseSpringViewModel vm)
        {
            vm.KeyPartsChanged -= OnKeyPartsChanged;
            vm.ValidationSuccessful -= OnValidationSuccessful;
        }
    }
}
