using System.Collections;
using System.Collections.ObjectModel;
using SkiaSharp;
using EvnoNex.ViewModels;
using EvnoNex.Services;
using EvnoNex.Models;
using EvnoNex.Services.Database;
using EvnoNex.Resources.Localization;
using EvnoNex.Utilities;
using EvnoNex.Services.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;

namespace EvnoNex.Views;

public partial class EditFormPage : ContentPage
{
    // Service instances
    private readonly INavigationService _navigationService;
    private readonly IGSFConnectionService _dbService;
    private readonly IExportService _exportService;
    private readonly IExportVersionService _exportVersionService;
    private readonly ILoggerService _logger;
    private readonly IThermalPrinterService _printerService;
    private readonly ISyncService _syncService;

    // Core data objects
    ObservableCollection<QuestionGroup> groups;
    public IList<QuestionGroup> Groups => groups;
    private FormModel? _form;
    private string? _oldFormName;

    // UI components
    private Grid? editGrid;
    private LocationIndicator? _locationIndicator;
    private bool _isLocationServicesEnabled = false;
    private bool _showLocationIndicator = false;

    // Synchronization flags and timers
    private bool _saveInProgress = false;
    private DateTime _lastSaveTime = DateTime.MinValue;
    private readonly TimeSpan _saveDebounceInterval = TimeSpan.FromMilliseconds(300);

    // Timer management
    private IDispatcherTimer? _formUpdateTimer;
    private readonly TimeSpan _formUpdateInterval = TimeSpan.FromSeconds(5);
    private bool _timerActive = false;

    // Form and version properties
    private bool _isDemo = false;
    private bool _isTemplateView = false;
    public string FormGuid { get; set; }
    public string VersionGuid { get; set; }

    /// <summary>
    /// Constructor for EditFormPage with dependency injection
    /// </summary>
    public EditFormPage(
	    INavigationService navigationService,
	    IGSFConnectionService dbService,
	    IExportService exportService,
	    IExportVersionService exportVersionService,
	    ILoggerService logger,
	    IThermalPrinterService printerService,
	    ISyncService syncService)
    {
	    try
	    {
		    InitializeComponent();

		    // Store service references
		    _navigationService = navigationService;
		    _dbService = dbService;
		    _exportService = exportService;
		    _exportVersionService = exportVersionService;
		    _logger = logger;
		    _printerService = printerService;
		    _syncService = syncService;

		    // Initialize form model and register for property changes
		    _form = new FormModel();
		    _form.PropertyChanged += OnFormModelPropertyChanged;
		    BindingContext = _form;

		    // Scale control factory for device independence
		    IScaleControlFactory scaleControlFactory = new ScaleControlFactory();
		    Resources["ScaleControlFactory"] = scaleControlFactory;

		    // Subscribe to form name changes
		    NameFormEdit.PropertyChanged += Form_PropertyChanged;

		    // Get main UI components
		    MainGrid = this.FindByName<Grid>("MainGrid");

		    // Register for theme changes
		    Application.Current!.RequestedThemeChanged += OnRequestedThemeChanged;

		    // Setup location indicator if enabled
		    SetupLocationIndicator();
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error initializing EditFormPage: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

    /// <summary>
    /// Setup location indicator based on app configuration
    /// </summary>
    private void SetupLocationIndicator()
    {
	    try
	    {
		    // Check if location services are enabled in config
		    _isLocationServicesEnabled = AppConfig.GetValue<bool>("AppSettings:LocationServices", false);
		    _showLocationIndicator = _isLocationServicesEnabled &&
			    AppConfig.GetValue<bool>("AppSettings:ShowLocationIndicator", true);

		    // Initialize location indicator if needed
		    if (_showLocationIndicator)
		    {
			    _locationIndicator = new LocationIndicator();

			    // Make sure GPS status is set after component is created - without directly accessing layers
			    Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), () => {
				    // Make sure the location indicator has access to app config
				    if (_locationIndicator != null)
				    {
					    _locationIndicator.ShowGPSStatus = AppConfig.GetValue<bool>("AppSettings:ShowGPSStatus", false);
				    }
			    });
		    }

		    _logger?.LogDebug($"Location indicator initialized. Enabled: {_isLocationServicesEnabled}, Showing: {_showLocationIndicator}", nameof(EditFormPage));
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error setting up location indicator: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

    /// <summary>
    /// Called when the page is appearing
    /// </summary>
    protected override async void OnAppearing()
    {
	    try
	    {
		    base.OnAppearing();

		    // Start form update timer
		    StartFormUpdateTimer();
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error in EditFormPage.OnAppearing: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

    /// <summary>
    /// Handles theme change events
    /// </summary>
    private void OnRequestedThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
	    try
	    {
		    _logger?.LogDebug("Theme changed event received", nameof(EditFormPage));
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error handling theme change: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

    /// <summary>
    /// Called when the page is disappearing
    /// </summary>
    protected override async void OnDisappearing()
    {
	    try
	    {
		    // Stop timer while page is not visible
		    StopFormUpdateTimer();

		    // Cleanup event handlers
		    Application.Current!.RequestedThemeChanged -= OnRequestedThemeChanged;

		    // Cleanup on form model
		    if (_form is not null)
		    {
			    _form.PropertyChanged -= OnFormModelPropertyChanged;
			    _form.Groups.CollectionChanged -= Groups_CollectionChanged;
		    }

		    // Remove location indicator if present
		    if (_locationIndicator != null && editGrid != null && _locationIndicator.Parent == editGrid)
		    {
			    editGrid.SetColumnSpan(_locationIndicator, 0);
			    editGrid.Children.Remove(_locationIndicator);
		    }

		    base.OnDisappearing();
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error in EditFormPage.OnDisappearing: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

    /// <summary>
    /// Handle changes to the form model
    /// </summary>
    private void OnFormModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
	    try
	    {
		    // Handle relevant form property changes
		    if (e.PropertyName == nameof(FormModel.CurrentVersionGuid) ||
			e.PropertyName == nameof(FormModel.OriginalGuid) ||
			e.PropertyName == nameof(FormModel.ParentGuid))
		    {
			    _logger?.LogDebug($"Form property changed: {e.PropertyName}", nameof(EditFormPage));
		    }
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error handling FormModel property change: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

    /// <summary>
    /// Create a new answer from service
    /// </summary>
    private Answer CreateNewAnswer()
    {
	    try
	    {
		    // Create answer using injected database service
		    var answer = new Answer(_dbService);
		    return answer;
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error creating new answer: {ex.Message}", nameof(EditFormPage), ex);

		    // Create a minimal answer as fallback
		    return new Answer(_dbService);
	    }
    }

    /// <summary>
    /// Handle form property changes from UI binding
    /// </summary>
    private void Form_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
	    try
	    {
		    // Update v1.1.8: Keep Toolbar Title synchronized with Entry
		    _form.FormName = NameFormEdit.Text;
		    Title = NameFormEdit.Text;
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error in Form property change handler: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

    /// <summary>
    /// Handle generic picker selection changes
    /// </summary>
    private void OnGenericPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
	    try
	    {
		    // Get answer from BindingContext
		    if (sender is Picker picker && picker.BindingContext is Answer answer)
		    {
			    var logger = (_logger as LoggerService)?.For<EditFormPage>();
			    logger?.Trace("Picker selection changed");

			    // Get selected value
			    string selectedValue = picker.SelectedItem?.ToString() ?? "";

			    // Update the response field to match UI
			    answer.response = selectedValue;

			    // Update history - clear and add the new value
			    answer.responseHistory = new List<string> { selectedValue };
		    }
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error handling picker selection: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

    /// <summary>
    /// Method to add view to a group - implementing our thread-safety and deadlock-free approach
    /// </summary>
    private async Task AddViewToGroupAsync(int index)
    {
	    try
	    {
		    // Check if we have embedded scrolling, which can cause issues with view creation
		    bool hasEmbeddedScrolling = Groups.Take(index).Any(g =>
			    g.IsCollection && g.CollectionState != null &&
			    g.CollectionState.EnableScrolling && g.CollectionState.Rows.Count > 1);

		    // Special high-performance path for collections
		    bool isCollectionGroup = Groups[index].IsCollection;

		    // Create group info for smarter caching
		    var performanceService = MauiProgram.ServiceProvider?.GetRequiredService<PerformanceService>();
		    if (performanceService != null && isCollectionGroup)
		    {
			    string groupName = Groups[index].GroupName;
			    long approxSize = performanceService.EstimateCollectionSize(Groups[index]);

			    // Register size for adaptive caching
			    performanceService.RegisterCollectionSize(groupName, approxSize);

			    // Update access frequency for LRU-based caching
			    performanceService.RecordEvent($"Collection::{groupName}");
		    }

		    // For collections, we need special handling
		    if (isCollectionGroup && editGrid != null)
		    {
			    // For embedded collections with scrolling, use a different approach
			    if (hasEmbeddedScrolling)
			    {
				    _logger?.LogDebug($"Collection '{Groups[index].GroupName}' is inside a scrolling parent collection - using special handling", nameof(EditFormPage));

				    // Clear tracking variables for other groups
				    Grid.SetColumnSpan(editGrid, 1);
				    UpdateLayoutMargin(Grid.GetColumnSpan(editGrid));

				    // Clean up any existing collection row views
				    CleanupExistingCollectionRowViews();
			    }
			    else
			    {
				    // Reset tracking variables for normal standalone collections
				    Grid.SetColumnSpan(editGrid, 1);
				    UpdateLayoutMargin(Grid.GetColumnSpan(editGrid));

				    // Clean up any existing collection row views
				    CleanupExistingCollectionRowViews();
			    }
		    }
		    // For non-collection groups, reset tracking if needed
		    else if (editGrid != null)
		    {
			    // Reset tracking variables
			    Grid.SetColumnSpan(editGrid, 1);
			    UpdateLayoutMargin(Grid.GetColumnSpan(editGrid));
		    }

		    // Use the helper method to cut down on repetitive code
		    void addView(View content, int gr, int gr2, int grspan, bool top = true, bool bottom = true)
		    {
			    Grid grid = new Grid()
			    {
				    ColumnSpacing = 0,
				    VerticalOptions = LayoutOptions.Fill,
				    HorizontalOptions = LayoutOptions.Fill,
				    RowSpacing = 0,
				    ColumnDefinitions = new ColumnDefinitionCollection {
					 new ColumnDefinition { Width = GridLength.Star }
				    },
				    RowDefinitions = new RowDefinitionCollection {
					 new RowDefinition { Height = 10 },
					 new RowDefinition { Height = GridLength.Auto },
					 new RowDefinition { Height = GridLength.Auto },
					 new RowDefinition { Height = 10 }
				    },
				    Margin = new Thickness(0, 0, 0, 0),
				    BackgroundColor = Colors.Transparent
			    };

			    // Add border with proper skip lines if needed
			    var border = Helpers.GetFrameGroupImage(true, bottom, top, false, Groups.Count, Groups[gr].GroupName).Content;
			    grid.Add(border, 0, 4, 0, 1);

			    // Add group title
			    grid.Add(new Label()
			    {
				    Text = Groups[index].GroupName,
				    HorizontalOptions = LayoutOptions.Start,
				    VerticalOptions = LayoutOptions.Start,
				    Margin = new Thickness(7, 5, 0, 0),
				    VerticalTextAlignment = TextAlignment.Center,
				    HorizontalTextAlignment = TextAlignment.Start,
				    BackgroundColor = Colors.Transparent,
				    FontFamily = AppConfig.GetValue<string>("AppTheme:LargeControl:FontFamily"),
				    FontSize = AppConfig.GetValue<double>("AppTheme:LargeControl:FontSize"),
				    TextColor = AppConfig.GetValue<Color>("AppTheme:LargeControl:TextColor")
			    }, 0, 1);

			    // Add content
			    grid.Add(content, 0, 2);

			    // Add or update the group grid in the main grid
			    editGrid!.Add(grid, gr2, index + 1);
		    }

			// Check if this group should be displayed using collection state
			bool shouldDisplay = GroupManagementService.ShouldDisplayGroup(Groups, index);

			// Only process groups that should be displayed
			if (shouldDisplay)
			{
				// Use the GroupManagementService to check if this group should be expanded
				// Pass collection state for proper visibility handling
				QuestionGroup groupInfo = GroupManagementService.GetCurrentGroupInfo(Groups, index);
				if (groupInfo != null && GroupManagementService.ShouldExpandGroup(Groups, groupInfo, index))
				{
					// Let the GroupManagementService determine if this should be a collection
					bool handleAsCollection = GroupManagementService.ShouldCreateCollectionView(groupInfo);

					// Log for debugging
					_logger?.LogDebug($"Group '{groupInfo.GroupName}' at index {index}: IsCollection={groupInfo.IsCollection}, HandleAsCollection={handleAsCollection}", nameof(EditFormPage));

					if (handleAsCollection)
					{
						await AddCollectionView(groupInfo, index, addView);
					}
					else
					{
						await AddRegularGroupView(groupInfo, index, addView);
					}
				}
			}
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error adding view to group at index {index}: {ex.Message}", nameof(EditFormPage), ex);

		    // Attempt recovery by showing minimal error information
		    try
		    {
			    var errorLabel = new Label
			    {
				    Text = $"Error loading '{Groups[index].GroupName}'. Please try again later.",
				    TextColor = Colors.Red,
				    Margin = new Thickness(10),
				    HorizontalOptions = LayoutOptions.Center
			    };

			    editGrid!.Children.Add(errorLabel);
		    }
		    catch
		    {
			    // If even the recovery fails, we'll just log and continue
			    _logger?.LogDebug("Error recovery failed, unable to show fallback UI", nameof(EditFormPage));
		    }
	    }
    }

    /// <summary>
    /// Create a group element for non-collection groups
    /// </summary>
    private async Task<View> CreateGroupElementAsync(QuestionGroup group, int groupIndex)
    {
	    // Initialize collection state properly for ALL groups, especially capture tab
	    if (group.CollectionState == null)
	    {
		    GroupManagementService.InitializeCollectionState(group);
		    _logger?.LogDebug($"Initialized missing collection state for group '{group.GroupName}' in CreateGroupElementAsync", nameof(EditFormPage));
	    }

	    // Special handling for camera tab to ensure it works
	    if (group.GroupName.Contains("Capture") || group.GroupName.ToLower().Contains("camera"))
	    {
		    _logger?.LogDebug($"Processing camera tab '{group.GroupName}' with {group.Questions.Count} questions", nameof(EditFormPage));
	    }

	    // Create column definitions with spacing between elements
	    ColumnDefinitionCollection colDefs = new ColumnDefinitionCollection {
		     new ColumnDefinition { Width = new GridLength(10) },
		   new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
		   new ColumnDefinition { Width = GridLength.Auto },
		   new ColumnDefinition { Width = new GridLength(10) }
	    };

	    RowDefinitionCollection rowDefs = new RowDefinitionCollection();
	    List<View> list = new List<View>();

	    // Use GroupManagementService to determine questions to display
	    var questionsToDisplay = GroupManagementService.GetQuestionsToDisplay(group, _form.CurrentQuestionIndex);

	    // Debug logging for camera tab visibility
	    if (group.GroupName.Contains("Capture") || group.GroupName.ToLower().Contains("camera"))
	    {
		    _logger?.LogInformation($"Camera tab has {questionsToDisplay.Count} questions to display");
	    }

	    // Process questions that should be displayed
	    foreach (var indexQuestion in questionsToDisplay)
	    {
		    // Get the question and its index
		    var questionTuple = Helpers.ForEachWithIndex(group.Questions, (value, index) => (index, value))
				 .First(x => x.value == indexQuestion);
		    int index = questionTuple.index;
		    var question = questionTuple.value;

		    // Log specific question management details
		    _logger?.LogInformation($"Processing question {index}: '{question.RegVar}' - FormElementType: {question.FormElementType}, CollectionRole: {question.CollectionRole}");
		    System.Diagnostics.Debug.WriteLine($"[QUESTION-DEBUG] Index {index}: '{question.RegVar}' - FormElementType: {question.FormElementType}, CollectionRole: {question.CollectionRole}");

		    // Skip questions without a RegVar
		    if (string.IsNullOrEmpty(question.RegVar))
		    {
			    _logger?.LogWarning($"Skipping question with null RegVar in group '{group.GroupName}'");
			    continue; // Skip instead of showing error box
		    }

		    // Create answer with proper initialization
		    Answer answer = null;
		    try
		    {
			    answer = question.CreateAnswer();
		    }
		    catch (Exception ex)
		    {
			    _logger?.LogError($"Error creating answer for question '{question.RegVar}': {ex.Message}", nameof(EditFormPage), ex);
			    continue; // Skip this question and continue with others
		    }

		    // Ensure every answer has a valid response value to avoid null bindings
		    if (answer.response == null)
		    {
			    answer.response = string.Empty;
		    }

		    // Check if this is the current question that's being answered
		    bool isCurrentQuestion = index == _form.CurrentQuestionIndex;

		    // Determine if this question should be visible
		    bool isVisible = GroupManagementService.IsVisible(question);

		    // Force visibility for camera questions
		    if (question.FormElementType == FormElementType.Camera || question.Enumerator == "CAMERA")
		    {
			    question.CollectionRole = CollectionRoles.ExplicitVisible;
			    question.IsVisible = true;
			    isVisible = true;
			    _logger?.LogInformation($"CAMERA FIX: Forced visibility for Camera question '{question.RegVar}', Enumerator={question.Enumerator}");
		    }

			// Create header for the question tab
			var questionHeader = Helpers.UpdateQuestionHeader(ref colDefs, ref rowDefs, question, isVisible, index ==
			_form.CurrentQuestionIndex);
			list.AddRange(questionHeader);

		    // Add the question to layout
		    var stackInfo = await AddQuestionToGridAsync(question, answer, index, index == _form.CurrentQuestionIndex);

		    // Add the result to our list tracking all elements
		    list.AddRange(new View[] { stackInfo.Content, stackInfo.ContentControl! });
	    }

	    // Get the template based on layout type
	    string layoutType = AppConfig.GetValue<string>("FormSettings:LayoutSettings:DefaultLayoutType");
	    var template = layoutType == "StandardLayout"
		? await _dbService.GetTemplate(FormElementType.Standard)
		: await _dbService.GetTemplate();

	    // Create buttons for this group
	    bool isFirstQuestion = GroupManagementService.IsFirstQuestionInGroup(group, _form.CurrentQuestionIndex);
	    bool isLastQuestion = GroupManagementService.IsLastQuestionInGroup(group, _form.CurrentQuestionIndex);

	    // Get navigation buttons
	    var buttons = Helpers.PutButtons(isFirstQuestion, isLastQuestion, ref colDefs, ref rowDefs, template, _form.CurrentQuestionIndex, groupIndex, _form.Groups.Count);
	    list.AddRange(buttons);

	    // Create grid for this group
	    var grid = new Grid()
	    {
		    VerticalOptions = LayoutOptions.Fill,
		    HorizontalOptions = LayoutOptions.Fill,
		    RowSpacing = 0,
		    ColumnDefinitions = colDefs,
		    RowDefinitions = rowDefs,
		    Margin = new Thickness(0, 0, 0, 0),
		    BackgroundColor = Colors.Transparent
	    };

	    // Add all elements to grid
	    foreach (var view in list)
		    grid.Children.Add(view);

	    return grid;
    }

    /// <summary>
    /// Clean up existing collection row views to prevent UI issues
    /// </summary>
    private void CleanupExistingCollectionRowViews()
    {
	    try
	    {
		    if (editGrid != null && editGrid.Children.Count > 1)
		    {
			    foreach (var child in editGrid.Children)
			    {
				    if (child is Grid grid && grid.ClassId?.StartsWith("CollectionRowView_") == true)
				    {
					    editGrid.Children.Remove(grid);
					    break;
				    }
			    }
		    }
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error cleaning up collection views: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }

	/// <summary>
	/// Add collection view to the UI
	/// </summary>
	private async Task AddCollectionView(QuestionGroup group, int index, Action<View, int, int, int, bool, bool> addViewAction)
	{
		try
		{
			// For collections, each instance is displayed as a separate "group" in Groups list
			// We use the GroupManagementService to determine how the collection should be displayed
			// This ensures consistent behavior across the app

			// Set indices for proper rendering and positioning
			int gr2 = 0;      // x-coordinate (always 0 for collections)
			int grspan = 1;   // column span (always 1 unless part of a row collection)

			// For standalone collections, each instance is displayed independently
			// Set up collection grid span for layout tracking
			Grid.SetColumnSpan(editGrid!, grspan);

			// Handle full-width layout margin adjustment
			UpdateLayoutMargin(grspan);

			// Reset any stored collection grid
			Grid.SetColumnSpan(editGrid, 1);

			// Detect if this collection should be displayed as part of a row
			bool isPartOfRow = false;

			// Check if this is a collection that should be part of a row, regardless of scrolling
			if (group.IsCollection && group.CollectionState != null && 
				group.CollectionState.Rows.Count > 1)
			{
				isPartOfRow = true;
				_logger?.LogDebug($"Found collection part of a row at index {index}: {group.GroupName}", nameof(EditFormPage));
			}

			// Use the collection rendering service to create the appropriate display
			CollectionRenderingService renderingService = new CollectionRenderingService(_logger);

			// Create the collection grid using the service
			var collectionGrid = renderingService.CreateCollectionGrid(
				group,
				_form,
				_dbService,
				(question, answer, index, isCurrentQuestion) => {
					// Call AddQuestionToGridAsync with correct parameters
					return AddQuestionToGridAsync(question, answer, index, isCurrentQuestion);
				}
			);

			// Set the title label text based on collection state
			if (collectionGrid.Children[0] is Grid titleGrid)
			{
				foreach (var child in titleGrid.Children)
				{
					if (child is Label titleLabel)
					{
						// Update title with appropriate instance information
						if (group.IsCollection && group.CollectionState != null)
						{
							titleLabel.Text = $"{group.GroupName} ({group.CollectionState.ActiveInstance}/{group.CollectionState.ElementCount})";
						}
						else
						{
							titleLabel.Text = group.GroupName;
						}
					}
				}
			}

			// Debug logging
			_logger?.LogDebug($"Created collection view for group {index}: {group.GroupName}", nameof(EditFormPage));

			// IMPORTANT: Container management differs based on layout type
			if (isPartOfRow)
			{
				// For collections that should be part of a row (row collections),
				// we need to add them to the Groups list only for proper indexing
				// but they won't be directly added to the UI
				_logger?.LogInformation($"Row collection detected at index {index}: {group.GroupName} - preserving for Groups list only", nameof(EditFormPage));

				// Ensure the collection grid has borders and margins like other elements
				collectionGrid.Margin = new Thickness(0, 2, 0, 2); // Add vertical spacing between elements
				collectionGrid.VerticalOptions = LayoutOptions.Fill;

				// Set CollectionIndex explicitly to make lookup easier
				collectionGrid.ClassId = $"CollectionColumn_{group.GroupName}";
				
				// Add it to the editGrid, but it's invisible (just for tracking)
				// Make it nearly invisible and non-interactive
				collectionGrid.IsVisible = false; 
				collectionGrid.HeightRequest = 0;
				collectionGrid.MinimumHeightRequest = 0;
				editGrid!.Add(collectionGrid, gr2, index);
				
				// Also keep a map of the collection grid for event lookups
				var question = group.Questions.FirstOrDefault();
				if (question != null)
				{
					// Create mapping for event lookup: link this column with its parent row grid
					string parentKey = $"LinkedCollectionGrid_{question.ParentRegVar ?? question.RegVar}";
					_logger?.LogInformation($"Mapping collection column {group.GroupName} to key {parentKey}", nameof(EditFormPage));
					
					// Store in layers as well - with better error handling
					var formLayer = _dbService.GetLayer<Models.Layers.FormLayer>();
					if (formLayer != null)
					{
						formLayer.Item1[parentKey] = collectionGrid;
					}
					else
					{
						// Fallback: store in a temporary dictionary that will be checked later
						_tempLayerStorage ??= new Dictionary<string, object>();
						_tempLayerStorage[parentKey] = collectionGrid;
						
						_logger?.LogWarning($"Could not store collection grid in FormLayer at {parentKey}, using emergency fallback", nameof(EditFormPage));
						
						// Double-check if FormLayer can be initialized here
						if (!_dbService.GetLayers().ContainsKey(typeof(Models.Layers.FormLayer).Name))
						{
							_logger?.LogWarning("FormLayer not initialized, attempting emergency initialization", nameof(EditFormPage));
							try 
							{
								// Access at least one property to trigger initialization
								var _ = _dbService.SimpleCurrentVersionGuid;
								
								// Try again
								formLayer = _dbService.GetLayer<Models.Layers.FormLayer>();
								if (formLayer != null)
								{
									// If successful, transfer from temp storage to layer
									formLayer.Item1[parentKey] = collectionGrid;
									_logger?.LogInformation($"Successfully recovered collection grid after layer initialization", nameof(EditFormPage));
								}
							}
							catch (Exception ex)
							{
								_logger?.LogError($"Error in emergency layer initialization: {ex.Message}", nameof(EditFormPage), ex);
							}
						}
					}
				}
			}
			else
			{
				// For standalone collections, add them to the UI with proper layout
				bool isFirstCollection = GroupManagementService.IsFirstVisibleGroup(Groups, index);
				bool isLastCollection = GroupManagementService.IsLastVisibleGroup(Groups, index);

				// Calculate border drawing logic using the helper method
				bool drawBottom = index == Groups.Count - 1 || !(!isLastCollection);
				bool drawTop = index == 0 || isFirstCollection;

				// Add container to the grid with the calculated borders
				addViewAction(collectionGrid, index, gr2, grspan, drawTop, drawBottom);
			}
		}
		catch (Exception ex)
		{
			_logger?.LogError($"Error adding collection view at index {index}: {ex.Message}", nameof(EditFormPage), ex);
			FileLogger.Instance.Error($"Error adding collection view at index {index}: {ex.Message}");

			// Fallback with minimal display in case of error
			var errorLabel = new Label
			{
				Text = $"Error loading collection '{group.GroupName}'",
				TextColor = Colors.Red,
				Margin = new Thickness(10),
				HorizontalOptions = LayoutOptions.Center
			};

			// Display error but ensure it's still added to the grid (for proper Groups list indexing)
			addViewAction(errorLabel, index, 0, 1, true, true);
		}
	}

    /// <summary>
    /// Add regular group view to the UI
    /// </summary>
    private async Task AddRegularGroupView(QuestionGroup group, int index, Action<View, int, int, int, bool, bool> addViewAction)
    {
	    try
	    {
		    // Regular group handling - add to grid with proper borders
		    bool isFirstGroup = GroupManagementService.IsFirstVisibleGroup(Groups, index);
		    bool isLastGroup = GroupManagementService.IsLastVisibleGroup(Groups, index);

		    // Calculate grid position and borders
		    int grspan = 1;
		    int gr = index;
		    int gr2 = 0;

		    // Determine if borders should be drawn
		    bool drawBottom = index == Groups.Count - 1 || !(!isLastGroup);
		    bool drawTop = index == 0 || isFirstGroup;

		    // Calculate actual border position
		    if (Grid.GetColumnSpan(editGrid!) == 1)
		    {
			    drawTop &= index != 0;
		    }
		    else
		    {
			    drawTop = index == 0;
		    }

		    // Create the group element
		    View groupElement = await CreateGroupElementAsync(group, index);

		    // Add with appropriate borders
		    addViewAction(groupElement, gr, gr2, grspan, drawTop, drawBottom);
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error adding regular group view at index {index}: {ex.Message}", nameof(EditFormPage), ex);

		    // Fallback with minimal display in case of error
		    var errorLabel = new Label
		    {
			    Text = $"Error loading group '{group.GroupName}'",
			    TextColor = Colors.Red,
			    Margin = new Thickness(10),
			    HorizontalOptions = LayoutOptions.Center
		    };

		    addViewAction(errorLabel, index, 0, 1, true, true);
	    }
    }

    /// <summary>
    /// Update layout margins based on grid span for optimal display
    /// </summary>
    private void UpdateLayoutMargin(int gridSpan)
    {
	    try
	    {
		    if (gridSpan > 1)
		    {
			    // Full width layout - minimal side margins
			    if (MainGrid != null)
			    {
				    MainGrid.Margin = new Thickness(5, 0, 5, 0);
			    }
		    }
		    else
		    {
			    // Single column layout - standard side margins
			    if (MainGrid != null)
			    {
				    double marginValue = AppConfig.GetValue<double>("FormSettings:LayoutSettings:SideMargin");
				    MainGrid.Margin = new Thickness(marginValue, 0, marginValue, 0);
			    }
		    }
	    }
	    catch (Exception ex)
	    {
		    _logger?.LogError($"Error updating layout margins: {ex.Message}", nameof(EditFormPage), ex);
	    }
    }
}
