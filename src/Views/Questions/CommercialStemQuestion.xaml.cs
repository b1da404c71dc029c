/*
 * Edits a list of commercial stem entries held in a question's Result, one stem at a time, with
 * navigation, add, multiply and remove actions. The list is shared by reference with the question,
 * so every handler changes the current entry in place and then calls SaveCurrentStem.
 * RenderCurrentStem redraws the header, note, condition checkboxes and a three-column grid of
 * enabled fields, while RefreshDefautsAndBuildAsync fetches the allowed defaut values from
 * IIpsService for the stem's species and MSCR and rebuilds the grid when they arrive. Four picker
 * overlays and a multiply toolbar item are attached to the parent page on Loaded and detached on
 * Unloaded, and each overlay's selection event writes back into the current stem.
 */
using EvnoNex.Models;
using EvnoNex.Resources.Constant;
using EvnoNex.Resources.Localization;
using EvnoNex.Services.Interfaces;
using EvnoNex.ViewModels;
using EvnoNex.Views.Fragments;

namespace EvnoNex.Views.Questions;

public partial class CommercialStemQuestion : ContentView
{
    private readonly SurveyViewModel _viewModel;
    private readonly QuestionModel _question;
    private readonly IIpsService _ipsService;

    /// <summary>
    /// Same list instance as the question's Result once loaded, so edits to its entries are edits
    /// to the stored answer.
    /// </summary>
    private List<CommercialStemEntry> _stems = new();
    /// <summary>
    /// Index into _stems of the stem on screen; every handler reads and writes
    /// _stems[_currentStemIndex] through it.
    /// </summary>
    private int _currentStemIndex;
    /// <summary>
    /// Field names from the question's "enabledFields" extension, compared case-insensitively;
    /// species and diameter are shown even when absent.
    /// </summary>
    private List<string> _enabledFields = new();
    /// <summary>
    /// Defaut values last returned by the service for the current stem; CreateDefautField binds
    /// this list, so it is replaced by a new list on refresh rather than mutated.
    /// </summary>
    private List<string> _cachedDefauts = new();
    /// <summary>
    /// Incremented by each refresh so a refresh can tell whether a newer one started while it was
    /// awaiting the service.
    /// </summary>
    private int _defautsRefreshCount;

    /// <summary>
    /// Set on Loaded and cleared on Unloaded; the toolbar item and overlays are added to this page.
    /// </summary>
    private ContentPage? _parentPage;
    private ToolbarItem? _multiplyToolbarItem;
    private DhpPickerFragment? _dhpFragment;
    private EssencePickerFragment? _essenceFragment;
    private SciagePickerFragment? _sciageFragment;
    private DeroulagePickerFragment? _deroulageFragment;
    /// <summary>
    /// Labels of the most recently built fields, kept so overlay selections can update the visible
    /// text without a full rebuild.
    /// </summary>
    private Label? _currentDhpDisplayLabel;
    private Label? _currentEssenceDisplayLabel;
    private Label? _currentSciageDisplayLabel;
    private Label? _currentDeroulageDisplayLabel;
    private CommercialStemOptions? _options;

    public CommercialStemQuestion(
        SurveyViewModel viewModel,
        QuestionModel question,
        IIpsService ipsService)
    {
        // Must run first so the XAML elements exist before RenderCurrentStem touches them.
        InitializeComponent();

        BindingContext = viewModel;
        _viewModel = viewModel;
        _question = question;
        _ipsService = ipsService;
        // Options may be null; the picker factories fall back to empty lists for Type, Quality and
        // Species.
        _options = question.GetExtensionValue<CommercialStemOptions>("options");
        _enabledFields = question.GetExtensionValue<List<string>>("enabledFields") ?? new List<string>();

        // Page-level setup waits for Loaded because a freshly built view has no Parent yet, so
        // FindParentPage would find nothing here.
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;

        // Stems are loaded before the first render because RenderCurrentStem indexes _stems
        // directly.
        LoadOrInitializeStems();
        RenderCurrentStem();
    }

    private void LoadOrInitializeStems()
    {
        // An existing non-empty list is adopted by reference and the view opens on its last stem,
        // e.g. three stored stems open at index 2, shown as stem 3.
        if (_question.Result is List<CommercialStemEntry> existing && existing.Count > 0)
        {
            _stems = existing;
            _currentStemIndex = _stems.Count - 1;
        }
        else
        {
            // With no usable result, one blank stem is created and stored immediately so the
            // question's Result and _stems are the same list from the start.
            _stems = new List<CommercialStemEntry> { new CommercialStemEntry() };
            _question.Result = _stems;
            _currentStemIndex = 0;
        }
    }

    private void RenderCurrentStem()
    {
        // Header et boutons s'affichent immédiatement sur le thread principal
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The display number is one-based: index 0 is formatted as 1.
            StemLabel.Text = string.Format(AppResources.StemNumber, _currentStemIndex + 1);
            // The first stem can never be removed or stepped back from, so both buttons are
            // disabled at index 0; Next is disabled on the last stem.
            RemoveStemButton.IsEnabled = _currentStemIndex > 0;
            PreviousStemButton.IsEnabled = _currentStemIndex > 0;
            NextStemButton.IsEnabled = _currentStemIndex < _stems.Count - 1;
            UpdateAddStemButtonState();

            // The handler is detached while the note is loaded so that filling the editor is not
            // treated as a user edit and written back.
            NoteEditor.TextChanged -= OnNoteTextChanged;
            NoteEditor.Text = _stems[_currentStemIndex].Note ?? string.Empty;
            NoteEditor.TextChanged += OnNoteTextChanged;

            // Rebuilding the condition section and the field grid here uses the cached defaut
            // list, which may still belong to the previous stem; the refresh below rebuilds the
            // grid again once the right list arrives.
            BuildEtatTigeSection();

            BuildFieldsLayout();
        });

        // Défauts rafraîchis hors thread principal
        _ = RefreshDefautsAndBuildAsync();
    }

    /// <summary>
    /// Loads the defaut choices for the current stem's species and MSCR, drops the stem's defaut if
    /// it is no longer allowed, then rebuilds the field grid on the main thread.
    /// </summary>
    private async Task RefreshDefautsAndBuildAsync()
    {
        // The stem is captured before the await so the result is applied to the stem that asked
        // for it.
        var stem = _stems[_currentStemIndex];
        var refresh = ++_defautsRefreshCount;
        // A blank species is passed as null rather than as whitespace.
        var defauts = await Task.Run(() =>
            _ipsService.GetDefautsAsync(
                string.IsNullOrWhiteSpace(stem.Species) ? null : stem.Species,
                stem.Mscr));

        // A later refresh (another stem, essence or MSCR) brings the current defauts
        if (refresh != _defautsRefreshCount)
            return;

        // Reached only by the latest refresh; for example, picking an essence and then an MSCR
        // starts refreshes 1 and 2, and if refresh 1 finishes last its result is discarded because
        // the counter is already 2.
        _cachedDefauts = defauts.ToList();

        // A saved defaut missing from the new list is cleared so the picker never holds a value
        // the service no longer offers for this species and MSCR.
        if (!string.IsNullOrEmpty(stem.Defaut) && !_cachedDefauts.Contains(stem.Defaut))
        {
            stem.Defaut = null;
        }

        await MainThread.InvokeOnMainThreadAsync(BuildFieldsLayout).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the whole field grid from scratch, three fields per row, in the fixed order from
    /// GetOrderedEnabledFields.
    /// </summary>
    private void BuildFieldsLayout()
    {
        // Children and row and column definitions are all cleared, because the grid is rebuilt on
        // every render and refresh.
        FieldsLayout.Children.Clear();
        FieldsLayout.RowDefinitions.Clear();
        FieldsLayout.ColumnDefinitions.Clear();

        FieldsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        FieldsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        FieldsLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        var stem = _stems[_currentStemIndex];
        var enabled = GetOrderedEnabledFields();

        int col = 0, row = 0;
        foreach (var field in enabled)
        {
            var view = CreateFieldView(field, stem);
            // A field with no view is skipped without taking a cell, so the next field fills that
            // slot.
            if (view == null) continue;

            // A new auto-height row is added only when a row starts; for example five fields fill
            // row 0 with three and row 1 with two, giving two rows.
            if (col == 0)
                FieldsLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            FieldsLayout.Add(view, col, row);
            col++;
            if (col == 3) { col = 0; row++; }
        }
    }

    /// <summary>
    /// Returns the enabled fields in a fixed display order, with species and diameter forced in as
    /// the first two.
    /// </summary>
    private List<string> GetOrderedEnabledFields()
    {
        var order = new[] { "species", "diameter", "hauteur", "age", "type", "quality", "mscr", "defaut", "vigueur", "sciage", "deroulage" };
        // The order array is lowercase while the configured names may differ in case, hence the
        // ignore-case set.
        var enabled = new HashSet<string>(_enabledFields, StringComparer.OrdinalIgnoreCase);
        // For example enabled names "Mscr" and "age" give "age", "mscr"; species is then inserted
        // at 0 and diameter at 1, giving species, diameter, age, mscr.
        var result = order.Where(f => enabled.Contains(f)).ToList();

        // Species comes first in the order array, so after this insert it is always at index 0 and
        // inserting diameter at 1 puts it second.
        if (!result.Contains("species"))
            result.Insert(0, "species");
        if (!result.Contains("diameter"))
            result.Insert(1, "diameter");

        return result;
    }

    /// <summary>
    /// Maps a field name to its editor; each editor's callback updates one property of the given
    /// stem and saves.
    /// </summary>
    private View? CreateFieldView(string field, CommercialStemEntry stem)
    {
        // Integer fields store null when parsing fails, e.g. a digit string too long for an int;
        // MSCR changes go through RebuildDefautAndSave because the defaut list depends on MSCR;
        // vigueur values are offered as strings and parsed back to int.
        return field.ToLowerInvariant() switch
        {
            "species" => CreateEssenceField(stem),
            "diameter" => CreateDhpField(stem),
            "hauteur" => CreateIntegerEntryField(AppResources.StemHeight, stem.Hauteur?.ToString(), v => { stem.Hauteur = int.TryParse(v, out var i) ? i : null; SaveCurrentStem(); }),
            "age" => CreateIntegerEntryField(AppResources.StemAge, stem.Age?.ToString(), v => { stem.Age = int.TryParse(v, out var i) ? i : null; SaveCurrentStem(); }),
            "type" => CreatePickerField(AppResources.StemType, _options?.Type ?? new List<string>(), stem.Type, v => { stem.Type = v; SaveCurrentStem(); }),
            "quality" => CreatePickerField(AppResources.StemQuality, _options?.Quality ?? new List<string>(), stem.Quality, v => { stem.Quality = v; SaveCurrentStem(); }),
            "mscr" => CreatePickerField(AppResources.StemMscr, CommercialStemConst.MscrValues.ToList(), stem.Mscr, v => { stem.Mscr = v; RebuildDefautAndSave(); }),
            "defaut" => CreateDefautField(stem),
            "vigueur" => CreatePickerField(AppResources.StemVigueur, CommercialStemConst.VigueurValues.Select(v => v.ToString()).ToList(), stem.Vigueur?.ToString(), v => { stem.Vigueur = int.TryParse(v, out var i) ? i : null; SaveCurrentStem(); }),
            "sciage" => CreateSciageField(stem),
            "deroulage" => CreateDeroulageField(stem),
            _ => null
        };
    }

    /// <summary>
    /// Adding a stem needs a non-blank species and a diameter; the same rule guards the add and
    /// multiply handlers.
    /// </summary>
    private void UpdateAddStemButtonState()
    {
        var stem = _stems[_currentStemIndex];
        AddStemButton.IsEnabled = !string.IsNullOrWhiteSpace(stem.Species) && stem.Diameter.HasValue;
    }

    // ------------------------------------------------------------------
    // Helpers statiques partagés
    // ------------------------------------------------------------------

    private static Border WrapInFieldContainer(View content) =>
        new Border
        {
            Content = content,
            Padding = new Thickness(4),
            Margin = new Thickness(4),
            HeightRequest = CommercialStemConst.FIELD_HEIGHT,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }
        };

    /// <summary>
    /// Reads the "Green_VALVOBEX" color from application resources and falls back to a fixed color
    /// literal when the resource is missing or not a Color.
    /// </summary>
    private static Microsoft.Maui.Graphics.Color GetGreenValvobex()
    {
        if (Application.Current?.Resources.TryGetValue("Green_VALVOBEX", out var greenObj) == true
            && greenObj is Microsoft.Maui.Graphics.Color green)
            return green;
        return Microsoft.Maui.Graphics.Color.FromArgb("#18613B");
    }

    /// <summary>Grid 2 lignes : label centré en haut, contrôle en bas.</summary>
    private static Grid CreateFieldLayout(string header, View valueControl)
    {
        // An auto-height header row over a star row that gets the remaining height of the
        // fixed-height border.
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 0
        };

        grid.Add(new Label
        {
            Text = header,
            FontSize = 12,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = GetGreenValvobex()
        }, 0, 0);

        grid.Add(valueControl, 0, 1);

        return grid;
    }

    // ------------------------------------------------------------------
    // Factories de champs
    // ------------------------------------------------------------------

    private View CreatePickerField(string label, List<string> items, string? currentValue, Action<string?> onChanged)
    {
        // Builds a labelled picker whose selection is passed to onChanged as a string, or null
        // when nothing is selected.
        var picker = new Picker
        {
            Title = string.Empty,
            ItemsSource = items,
            FontSize = CommercialStemConst.FIELD_FONT_SIZE,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // The stored value is preselected only if it is among the items; otherwise the picker
        // stays empty while the stem keeps its value.
        if (!string.IsNullOrEmpty(currentValue) && items.Contains(currentValue))
            picker.SelectedItem = currentValue;

        // The handler is attached after preselection so building the field does not fire
        // onChanged, which for MSCR would start a refresh and rebuild again.
        picker.SelectedIndexChanged += (_, _) => onChanged(picker.SelectedItem as string);

        return WrapInFieldContainer(CreateFieldLayout(label, picker));
    }

    /// <summary>
    /// Builds a labelled numeric entry that keeps only digits and reports the filtered text, or
    /// null when empty.
    /// </summary>
    private View CreateIntegerEntryField(string label, string? currentValue, Action<string?> onChanged)
    {
        var entry = new Entry
        {
            Placeholder = string.Empty,
            Keyboard = Keyboard.Numeric,
            Text = currentValue,
            FontSize = CommercialStemConst.FIELD_FONT_SIZE,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // Guards against re-entry: writing entry.Text below raises TextChanged again, and that
        // nested call returns at once.
        bool isFiltering = false;
        entry.TextChanged += (_, e) =>
        {
            if (isFiltering) return;
            // Non-digit characters are stripped, e.g. typing "12a3" leaves "123" in the entry and
            // reports "123"; a minus sign or decimal point is removed too.
            var filtered = new string(e.NewTextValue.Where(char.IsDigit).ToArray());
            if (filtered != e.NewTextValue)
            {
                isFiltering = true;
                entry.Text = filtered;
                isFiltering = false;
            }
            // Runs once per user change with the filtered text, after any correction above.
            onChanged(string.IsNullOrEmpty(filtered) ? null : filtered);
        };

        var vsl = new VerticalStackLayout { Spacing = 0 };
        vsl.Children.Add(new Label
        {
            Text = label,
            FontSize = 12,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = GetGreenValvobex(),
            Margin = new Thickness(0, 0, 0, -5)
        });
        vsl.Children.Add(entry);

        return WrapInFieldContainer(vsl);
    }

    /// <summary>
    /// Shows the diameter as a read-only label; tapping it opens the diameter overlay, whose
    /// selection arrives in OnFragmentDhpValueSelected.
    /// </summary>
    private View CreateDhpField(CommercialStemEntry stem)
    {
        _currentDhpDisplayLabel = new Label
        {
            Text = stem.Diameter?.ToString() ?? "",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            FontSize = CommercialStemConst.FIELD_FONT_SIZE,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var border = WrapInFieldContainer(CreateFieldLayout(AppResources.StemDhp, _currentDhpDisplayLabel));

        var tapGesture = new TapGestureRecognizer();
        // The value is read from the current stem at tap time, and the tap does nothing while the
        // overlay is null, that is before Loaded or after Unloaded.
        tapGesture.Tapped += async (_, _) =>
        {
            if (_dhpFragment != null)
                await _dhpFragment.ShowAsync(_stems[_currentStemIndex].Diameter);
        };
        border.GestureRecognizers.Add(tapGesture);

        return border;
    }

    /// <summary>
    /// Same tap-to-open pattern as the diameter field, for the species overlay.
    /// </summary>
    private View CreateEssenceField(CommercialStemEntry stem)
    {
        _currentEssenceDisplayLabel = new Label
        {
            Text = stem.Species ?? "",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            FontSize = CommercialStemConst.FIELD_FONT_SIZE,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var border = WrapInFieldContainer(CreateFieldLayout(AppResources.StemSpecies, _currentEssenceDisplayLabel));

        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += async (_, _) =>
        {
            if (_essenceFragment != null)
                await _essenceFragment.ShowAsync(_stems[_currentStemIndex].Species);
        };
        border.GestureRecognizers.Add(tapGesture);

        return border;
    }

    /// <summary>
    /// Builds the defaut picker from the cached list; selecting a defaut can also fill in a missing
    /// MSCR from the service.
    /// </summary>
    private View CreateDefautField(CommercialStemEntry stem)
    {
        var defauts = _cachedDefauts;

        // The cached list instance is bound directly; it may still be the previous stem's list
        // until the pending refresh rebuilds the grid.
        var picker = new Picker
        {
            Title = string.Empty,
            ItemsSource = defauts,
            FontSize = CommercialStemConst.FIELD_FONT_SIZE,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };

        if (!string.IsNullOrEmpty(stem.Defaut) && defauts.Contains(stem.Defaut))
            picker.SelectedItem = stem.Defaut;

        picker.SelectedIndexChanged += async (_, _) =>
        {
            var selected = picker.SelectedItem as string;
            // The defaut is stored before the service call so it is kept even if the MSCR lookup
            // returns nothing.
            stem.Defaut = selected;

            // Si MSCR vide → pré-remplir depuis le service
            if (!string.IsNullOrWhiteSpace(selected) && string.IsNullOrWhiteSpace(stem.Mscr))
            {
                // Asked only when a defaut was picked and MSCR is blank, so a MSCR the user
                // already chose is never overwritten.
                var highlitMscr = await _ipsService.GetMscrForDefautAsync(selected, stem.Species);
                if (!string.IsNullOrWhiteSpace(highlitMscr))
                {
                    stem.Mscr = highlitMscr;
                    // A new MSCR changes the allowed defauts, so the list is refreshed and the
                    // grid rebuilt, which also makes the MSCR picker show the filled value.
                    _ = RefreshDefautsAndBuildAsync();
                }
            }

            // Runs after the awaited lookup, so the save includes any MSCR that was filled in.
            SaveCurrentStem();
        };

        return WrapInFieldContainer(CreateFieldLayout(AppResources.StemDefaut, picker));
    }

    /// <summary>
    /// Same tap-to-open pattern, for the sciage overlay.
    /// </summary>
    private View CreateSciageField(CommercialStemEntry stem)
    {
        _currentSciageDisplayLabel = new Label
        {
            Text = stem.Sciage?.ToString() ?? "",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            FontSize = CommercialStemConst.FIELD_FONT_SIZE,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var border = WrapInFieldContainer(CreateFieldLayout(AppResources.StemSciage, _currentSciageDisplayLabel));

        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += async (_, _) =>
        {
            if (_sciageFragment != null)
                await _sciageFragment.ShowAsync(_stems[_currentStemIndex].Sciage);
        };
        border.GestureRecognizers.Add(tapGesture);

        return border;
    }

    /// <summary>
    /// Same tap-to-open pattern, for the deroulage overlay.
    /// </summary>
    private View CreateDeroulageField(CommercialStemEntry stem)
    {
        _currentDeroulageDisplayLabel = new Label
        {
            Text = stem.Deroulage?.ToString() ?? "",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            FontSize = CommercialStemConst.FIELD_FONT_SIZE,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var border = WrapInFieldContainer(CreateFieldLayout(AppResources.StemDeroulage, _currentDeroulageDisplayLabel));

        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += async (_, _) =>
        {
            if (_deroulageFragment != null)
                await _deroulageFragment.ShowAsync(_stems[_currentStemIndex].Deroulage);
        };
        border.GestureRecognizers.Add(tapGesture);

        return border;
    }

    // ------------------------------------------------------------------
    // Sauvegarde + handlers
    // ------------------------------------------------------------------

    private void RebuildDefautAndSave()
    {
        if (_enabledFields.Any(f => string.Equals(f, "defaut", StringComparison.OrdinalIgnoreCase)))
            _ = RefreshDefautsAndBuildAsync();

        SaveCurrentStem();
    }

    /// <summary>
    /// Every edit path ends here, writing the shared stem list back into the question's Result.
    /// </summary>
    private void SaveCurrentStem()
    {
        _question.Result = _stems;
    }

    private void OnNoteTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Blank or whitespace-only notes are stored as null.
        _stems[_currentStemIndex].Note = string.IsNullOrWhiteSpace(e.NewTextValue) ? null : e.NewTextValue;
        SaveCurrentStem();
    }

    /// <summary>
    /// Called by the diameter overlay; updates the stem and its label, then re-evaluates the add
    /// button because diameter is one of its two requirements.
    /// </summary>
    private void OnFragmentDhpValueSelected(object? sender, int value)
    {
        _stems[_currentStemIndex].Diameter = value;
        if (_currentDhpDisplayLabel != null)
            _currentDhpDisplayLabel.Text = value.ToString();

        UpdateAddStemButtonState();
        SaveCurrentStem();
    }

    private void OnFragmentEssenceValueSelected(object? sender, string value)
    {
        // A new species changes the allowed defauts, so this goes through RebuildDefautAndSave
        // before the add button is re-evaluated.
        _stems[_currentStemIndex].Species = value;
        if (_currentEssenceDisplayLabel != null)
            _currentEssenceDisplayLabel.Text = value;

        RebuildDefautAndSave();
        UpdateAddStemButtonState();
    }

    private void OnFragmentSciageValueSelected(object? sender, int value)
    {
        _stems[_currentStemIndex].Sciage = value;
        if (_currentSciageDisplayLabel != null)
            _currentSciageDisplayLabel.Text = value.ToString();

        SaveCurrentStem();
    }

    private void OnFragmentDeroulageValueSelected(object? sender, int value)
    {
        _stems[_currentStemIndex].Deroulage = value;
        if (_currentDeroulageDisplayLabel != null)
            _currentDeroulageDisplayLabel.Text = value.ToString();

        SaveCurrentStem();
    }

    /// <summary>
    /// Walks up the Parent chain and returns the nearest ContentPage, or null when the view is not
    /// inside one.
    /// </summary>
    private ContentPage? FindParentPage()
    {
        Element? current = Parent;
        while (current != null)
        {
            if (current is ContentPage page)
                return page;
            current = current.Parent;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    private void OnViewLoaded(object? sender, EventArgs e)
    {
        // Without a parent page nothing is set up, so the toolbar item and all overlays stay null
        // and their taps do nothing.
        _parentPage = FindParentPage();
        if (_parentPage == null) return;

        // The toolbar item is added per load and removed on unload so it is not duplicated when
        // the view is shown again.
        _multiplyToolbarItem = new ToolbarItem { Text = "×N" };
        _multiplyToolbarItem.Clicked += OnMultiplyStemClicked;
        _parentPage.ToolbarItems.Add(_multiplyToolbarItem);

        _dhpFragment = new DhpPickerFragment();
        _dhpFragment.DhpValueSelected += OnFragmentDhpValueSelected;
        // Each overlay starts hidden and disabled with a raised ZIndex so that, once shown, it
        // draws above the page content.
        _dhpFragment.IsVisible = false;
        _dhpFragment.IsEnabled = false;
        _dhpFragment.ZIndex = 20;

        _essenceFragment = new EssencePickerFragment();
        _essenceFragment.EssenceValueSelected += OnFragmentEssenceValueSelected;
        _essenceFragment.IsVisible = false;
        _essenceFragment.IsEnabled = false;
        _essenceFragment.ZIndex = 20;

        _sciageFragment = new SciagePickerFragment();
        _sciageFragment.SciageValueSelected += OnFragmentSciageValueSelected;
        _sciageFragment.IsVisible = false;
        _sciageFragment.IsEnabled = false;
        _sciageFragment.ZIndex = 20;

        _deroulageFragment = new DeroulagePickerFragment();
        _deroulageFragment.DeroulageValueSelected += OnFragmentDeroulageValueSelected;
        _deroulageFragment.IsVisible = false;
        _deroulageFragment.IsEnabled = false;
        _deroulageFragment.ZIndex = 20;

        // Overlays are added only when the page content is a Grid; they span every row so they
        // cover the whole page.
        if (_parentPage.Content is Grid parentGrid)
        {
            parentGrid.Add(_dhpFragment);
            // Math.Max keeps the span at 1 for a grid with no row definitions.
            Microsoft.Maui.Controls.Grid.SetRowSpan(_dhpFragment, Math.Max(1, parentGrid.RowDefinitions.Count));
            parentGrid.Add(_essenceFragment);
            Microsoft.Maui.Controls.Grid.SetRowSpan(_essenceFragment, Math.Max(1, parentGrid.RowDefinitions.Count));
            parentGrid.Add(_sciageFragment);
            Microsoft.Maui.Controls.Grid.SetRowSpan(_sciageFragment, Math.Max(1, parentGrid.RowDefinitions.Count));
            parentGrid.Add(_deroulageFragment);
            Microsoft.Maui.Controls.Grid.SetRowSpan(_deroulageFragment, Math.Max(1, parentGrid.RowDefinitions.Count));
        }

        _dhpFragment.Preload();
        _sciageFragment.Preload();
        _deroulageFragment.Preload();

        // Précharger la liste d'essences
        var species = _options?.Species ?? new List<string>();
        // Species come from the question options; with an empty or missing list the essence
        // overlay is not preloaded.
        if (species.Count > 0)
            _essenceFragment.Preload(species);
    }

    /// <summary>
    /// Undoes OnViewLoaded: removes the toolbar item and each overlay from the page and
    /// unsubscribes their events, then clears the page reference.
    /// </summary>
    private void OnViewUnloaded(object? sender, EventArgs e)
    {
        if (_parentPage != null)
        {
            if (_multiplyToolbarItem != null)
            {
                _parentPage.ToolbarItems.Remove(_multiplyToolbarItem);
                _multiplyToolbarItem.Clicked -= OnMultiplyStemClicked;
                _multiplyToolbarItem = null;
            }

            // An overlay is removed only if the page content is still a Grid, matching the
            // condition under which it was added.
            if (_dhpFragment != null && _parentPage.Content is Grid grid1)
            {
                _dhpFragment.DhpValueSelected -= OnFragmentDhpValueSelected;
                grid1.Remove(_dhpFragment);
                _dhpFragment = null;
            }

            if (_essenceFragment != null && _parentPage.Content is Grid grid2)
            {
                _essenceFragment.EssenceValueSelected -= OnFragmentEssenceValueSelected;
                grid2.Remove(_essenceFragment);
                _essenceFragment = null;
            }

            if (_sciageFragment != null && _parentPage.Content is Grid grid3)
            {
                _sciageFragment.SciageValueSelected -= OnFragmentSciageValueSelected;
                grid3.Remove(_sciageFragment);
                _sciageFragment = null;
            }

            if (_deroulageFragment != null && _parentPage.Content is Grid grid4)
            {
                _deroulageFragment.DeroulageValueSelected -= OnFragmentDeroulageValueSelected;
                grid4.Remove(_deroulageFragment);
                _deroulageFragment = null;
            }
        }

        _parentPage = null;
    }

    // ------------------------------------------------------------------
    // État Tige
    // ------------------------------------------------------------------

    private void BuildEtatTigeSection()
    {
        EtatTigeContainer.Children.Clear();

        var stem = _stems[_currentStemIndex];

        // Grille 4×2
        var innerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowSpacing = 0,
            ColumnSpacing = 0
        };
        // Four equal rows give the eight cells; Grid.Add takes column then row, so each pair below
        // fills the left then the right cell of one row.
        for (int i = 0; i < 4; i++)
            innerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

        innerGrid.Add(CreateCheckItem(AppResources.StemMortele, stem.Mortele, v => { stem.Mortele = v; SaveCurrentStem(); }), 0, 0);
        innerGrid.Add(CreateCheckItem(AppResources.StemCoupe,   stem.Coupe,   v => { stem.Coupe   = v; SaveCurrentStem(); }), 1, 0);
        innerGrid.Add(CreateCheckItem(AppResources.StemSentier, stem.Sentier, v => { stem.Sentier = v; SaveCurrentStem(); }), 0, 1);
        innerGrid.Add(CreateCheckItem(AppResources.StemBlessure,stem.Blessure,v => { stem.Blessure= v; SaveCurrentStem(); }), 1, 1);
        innerGrid.Add(CreateCheckItem(AppResources.StemRenverse,stem.Renverse,v => { stem.Renverse= v; SaveCurrentStem(); }), 0, 2);
        innerGrid.Add(CreateCheckItem(AppResources.StemCible,   stem.Cible,   v => { stem.Cible   = v; SaveCurrentStem(); }), 1, 2);
        // Chicot takes the left cell of the last row and the notch item takes the right one.
        innerGrid.Add(CreateCheckItem(AppResources.StemChicot,  stem.Chicot,  v => { stem.Chicot  = v; SaveCurrentStem(); }), 0, 3);

        // Entaille dans la cellule droite de la ligne 4
        innerGrid.Add(CreateEntailleCheckItem(stem), 1, 3);

        // Container avec en-tête
        var outerGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            }
        };

        outerGrid.Add(new Label
        {
            Text = AppResources.StemCondition,
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            TextColor = GetGreenValvobex()
        }, 0, 0);

        outerGrid.Add(innerGrid, 0, 1);

        EtatTigeContainer.Children.Add(new Border
        {
            Padding = new Thickness(5),
            Margin = new Thickness(4, 4, 4, 8),
            VerticalOptions = LayoutOptions.Fill,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = outerGrid
        });
    }

    /// <summary>
    /// The initial state is set before the handler is attached, so building a checkbox never
    /// triggers onChanged or a save.
    /// </summary>
    private static View CreateCheckItem(string text, bool isChecked, Action<bool> onChanged)
    {
        var checkbox = new CheckBox { IsChecked = isChecked };
        checkbox.CheckedChanged += (_, e) => onChanged(e.Value);

        return new HorizontalStackLayout
        {
            Spacing = 0,
            Padding = 0,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                checkbox,
                new Label { Text = text, VerticalOptions = LayoutOptions.Center, FontSize = 12 }
            }
        };
    }

    /// <summary>
    /// Builds the notch checkbox, whose label shows the stored count when it is above zero;
    /// checking it prompts for that count.
    /// </summary>
    private View CreateEntailleCheckItem(CommercialStemEntry stem)
    {
        var label = new Label
        {
            Text = stem.NbEntaille > 0
                ? string.Format(AppResources.StemEntailleWithCount, stem.NbEntaille)
                : AppResources.StemEntaille,
            VerticalOptions = LayoutOptions.Center,
            FontSize = 12
        };

        var checkbox = new CheckBox { IsChecked = stem.Entaille };
        checkbox.CheckedChanged += async (_, e) =>
        {
            // Checking asks for a count; when there is no main page the prompt is skipped and the
            // result counts as cancelled.
            if (e.Value)
            {
                var result = await (Application.Current?.MainPage?.DisplayPromptAsync(
                    AppResources.StemEntailleTitle,
                    AppResources.StemEntailleMessage,
                    "OK", "Cancel",
                    keyboard: Keyboard.Numeric) ?? Task.FromResult<string?>(null));

                // Blank, non-numeric, zero or negative input, or a cancelled prompt, leaves the
                // notch unset with a count of 0; for example "0" or "abc" both uncheck it.
                if (string.IsNullOrWhiteSpace(result) || !int.TryParse(result.Trim(), out var nb) || nb <= 0)
                {
                    // L'utilisateur a annulé ou saisi une valeur invalide : décocher
                    stem.Entaille = false;
                    stem.NbEntaille = 0;
                    SaveCurrentStem();
                    // The panel is rebuilt rather than the checkbox unchecked in place, so a new
                    // checkbox shows the unchecked state without raising this handler again.
                    BuildEtatTigeSection(); // Rebuild pour mettre à jour le CheckBox visuellement
                    return;
                }

                stem.Entaille = true;
                stem.NbEntaille = nb;
            }
            else
            {
                stem.Entaille = false;
                stem.NbEntaille = 0;
            }

            SaveCurrentStem();
            // The rebuild makes the label show the new count, e.g. a count of 3 is formatted into
            // the label text.
            BuildEtatTigeSection(); // Rebuild pour afficher/masquer le nb d'entailles
        };

        return new HorizontalStackLayout
        {
            Spacing = 0,
            Padding = 0,
            VerticalOptions = LayoutOptions.Center,
            Children = { checkbox, label }
        };
    }

    // ------------------------------------------------------------------
    // Navigation
    // ------------------------------------------------------------------

    private void OnPreviousStemClicked(object? sender, EventArgs e)
    {
        // Index bounds are checked here as well as through the button states, then the new stem is
        // rendered.
        if (_currentStemIndex <= 0) return;
        _currentStemIndex--;
        RenderCurrentStem();
    }

    private void OnNextStemClicked(object? sender, EventArgs e)
    {
        if (_currentStemIndex >= _stems.Count - 1) return;
        _currentStemIndex++;
        RenderCurrentStem();
    }

    /// <summary>
    /// Appends a blank stem after the current one's species and diameter check and switches to it;
    /// with no main page the alert is skipped silently.
    /// </summary>
    private async void OnAddStemClicked(object? sender, EventArgs e)
    {
        var currentStem = _stems[_currentStemIndex];
        if (string.IsNullOrWhiteSpace(currentStem.Species) || currentStem.Diameter == null)
        {
            await (Application.Current?.MainPage?.DisplayAlert(
                string.Empty,
                AppResources.ValidationErrorStemMissingEssenceOrDhp,
                "OK") ?? Task.CompletedTask);
            return;
        }

        // The new stem goes at the end of the list, not after the current index, and the view
        // jumps to it.
        _stems.Add(new CommercialStemEntry());
        _currentStemIndex = _stems.Count - 1;
        SaveCurrentStem();
        RenderCurrentStem();
    }

    /// <summary>
    /// Duplicates the current stem so the list holds the requested number of identical stems,
    /// counting the current one.
    /// </summary>
    private async void OnMultiplyStemClicked(object? sender, EventArgs e)
    {
        var current = _stems[_currentStemIndex];
        if (string.IsNullOrWhiteSpace(current.Species) || current.Diameter == null)
        {
            await (Application.Current?.MainPage?.DisplayAlert(
                string.Empty,
                AppResources.ValidationErrorStemMissingEssenceOrDhp,
                "OK") ?? Task.CompletedTask);
            return;
        }

        var result = await (Application.Current?.MainPage?.DisplayPromptAsync(
            AppResources.StemMultiplyTitle,
            AppResources.StemMultiplyMessage,
            "OK", "Cancel",
            keyboard: Keyboard.Numeric) ?? Task.FromResult<string?>(null));

        if (string.IsNullOrWhiteSpace(result)) return;
        // Blank, non-numeric, zero or negative counts do nothing.
        if (!int.TryParse(result.Trim(), out var count) || count <= 0) return;

        // The current stem counts as one, so count - 1 copies are appended; entering 4 adds three
        // copies, and entering 1 adds none but still moves to the last stem.
        for (int i = 0; i < count - 1; i++)
        {
            // Each copy is a new entry with the listed properties copied one by one, so later
            // edits to one copy do not change the others.
            _stems.Add(new CommercialStemEntry
            {
                Species = current.Species,
                Diameter = current.Diameter,
                Age = current.Age,
                Hauteur = current.Hauteur,
                Type = current.Type,
                Quality = current.Quality,
                Mscr = current.Mscr,
                Defaut = current.Defaut,
                Sciage = current.Sciage,
                Deroulage = current.Deroulage,
                Vigueur = current.Vigueur,
                Note = current.Note,
                Mortele = current.Mortele,
                Coupe = current.Coupe,
                Sentier = current.Sentier,
                Blessure = current.Blessure,
                Renverse = current.Renverse,
                Cible = current.Cible,
                Chicot = current.Chicot,
                Entaille = current.Entaille,
                NbEntaille = current.NbEntaille
            });
        }

        // The copies go to the end of the list, so the view moves to the last copy even if the
        // current stem was not last.
        _currentStemIndex = _stems.Count - 1;
        SaveCurrentStem();
        RenderCurrentStem();
    }

    /// <summary>
    /// Removes the current stem after confirmation; the first stem is never removed, and with no
    /// main page the confirmation counts as refused.
    /// </summary>
    private async void OnRemoveStemClicked(object? sender, EventArgs e)
    {
        if (_currentStemIndex <= 0) return;

        var confirm = await (Application.Current?.MainPage?.DisplayAlert(
            string.Empty,
            AppResources.ConfirmDeleteStem,
            AppResources.Yes,
            AppResources.Cancel) ?? Task.FromResult(false));

        if (!confirm) return;

        _stems.RemoveAt(_currentStemIndex);
        // After removal the index stays put unless it fell off the end; removing index 2 of 3
        // stems gives Min(2, 1) = 1, while removing index 1 of 3 keeps 1 and shows the stem that
        // followed.
        _currentStemIndex = Math.Min(_currentStemIndex, _stems.Count - 1);
        SaveCurrentStem();
        RenderCurrentStem();
    }

    // ------------------------------------------------------------------
    // ChangeResult
    // ------------------------------------------------------------------

    public void ChangeResult(object? result)
    {
        if (result is List<CommercialStemEntry> stems)
        {
            _stems = stems;
            _question.Result = stems;
            // The view opens on the last stem, as when loading an existing result.
            _currentStemIndex = Math.Max(0, _stems.Count - 1);
            RenderCurrentStem();
        }
        else
        {
            // Any value that is not a stem list is ignored; stems are reloaded from the question's
            // current Result, or a single blank stem is created if that holds no stems.
            LoadOrInitializeStems();
            RenderCurrentStem();
        }
    }
}
