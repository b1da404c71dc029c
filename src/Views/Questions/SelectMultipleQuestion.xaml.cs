/*
 * Shows a multiple-choice question from the bound SurveyViewModel as checkable ChoiceItems and
 * writes the checked texts back to CurrentQuestion.Result. Whenever CurrentQuestion changes, the
 * list is rebuilt, and the per-item handlers are kept in a dictionary so they can be detached on
 * rebuild and in Dispose. The _isInitializing flag stops write-back while items are built or set
 * from outside.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using EvnoNex.ViewModels;
using EvnoNex.Models;

namespace EvnoNex.Views.Questions;

public partial class SelectMultipleQuestion : IDisposable
{
    public ObservableCollection<ChoiceItem> ChoiceItems
    {
        get => (ObservableCollection<ChoiceItem>)GetValue(ChoiceItemsProperty);
        set => SetValue(ChoiceItemsProperty, value);
    }
    
    /// <summary>
    /// A BindableProperty default value is one instance shared by every control, which is why the
    /// constructor assigns a fresh collection.
    /// </summary>
    public static readonly BindableProperty ChoiceItemsProperty = BindableProperty.Create(
        nameof(ChoiceItems),
        typeof(ObservableCollection<ChoiceItem>),
        typeof(SelectMultipleQuestion),
        new ObservableCollection<ChoiceItem>(),
        BindingMode.TwoWay);

    // Track all event handlers for cleaning
    private readonly Dictionary<ChoiceItem, PropertyChangedEventHandler> _choiceItemHandlers = new();
    private PropertyChangedEventHandler? _viewModelPropertyChangedHandler;
    private bool _isInitializing;

    public SelectMultipleQuestion(SurveyViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        
        // Gives this instance its own collection instead of the shared default.
        ChoiceItems = [];
        
        // init once
        _viewModelPropertyChangedHandler = (s, e) =>
        {
            if (e.PropertyName == nameof(SurveyViewModel.CurrentQuestion))
            {
                InitializeChoiceItems();
            }
        };
        viewModel.PropertyChanged += _viewModelPropertyChangedHandler;
        
        InitializeChoiceItems();
    }

    private void InitializeChoiceItems()
    {
        // With no view model or no choices, the current items stay as they are.
        if (BindingContext is not SurveyViewModel viewModel || viewModel.CurrentQuestion?.Choices == null)
        {
            return;
        }

        _isInitializing = true;
        
        // unsubscribe all the event handlers before clearing ChoiceItems
        UnsubscribeAllChoiceItemHandlers();
        
        // If Result is not an ObservableCollection<string>, this is null and every choice starts
        // unchecked.
        var checkedChoices = viewModel.CurrentQuestion.Result as ObservableCollection<string>;

        ChoiceItems.Clear();
        
        foreach (var choice in viewModel.CurrentQuestion.Choices)
        {
            var isChecked = checkedChoices?.Contains(choice) ?? false;
            var choiceItem = new ChoiceItem(choice, isChecked);
            
            // store event handler in order to clean after
            PropertyChangedEventHandler handler = (s, e) =>
            {
                // Only user changes after the build reach Result, so rebuilding never overwrites
                // the stored answer.
                if (e.PropertyName == nameof(ChoiceItem.IsChecked) && !_isInitializing)
                {
                    UpdateQuestionResult();
                }
            };
            
            _choiceItemHandlers[choiceItem] = handler;
            choiceItem.PropertyChanged += handler;
            
            ChoiceItems.Add(choiceItem);
        }
        
        _isInitializing = false;
    }

    // to call for cleaning
    private void UnsubscribeAllChoiceItemHandlers()
    {
        foreach (var kvp in _choiceItemHandlers)
        {
            kvp.Key.PropertyChanged -= kvp.Value;
        }
        _choiceItemHandlers.Clear();
    }

    private void UpdateQuestionResult()
    {
        if (BindingContext is not SurveyViewModel viewModel || viewModel.CurrentQuestion == null)
        {
            return;
        }

        // Builds a new collection in Choices order, so Result is replaced rather than mutated; for
        // choices A, B, C with C and A checked, Result becomes ["A", "C"].
        var selectedChoices = new ObservableCollection<string>(
            ChoiceItems.Where(c => c.IsChecked).Select(c => c.Text)
        );

        viewModel.CurrentQuestion.Result = selectedChoices;
    }

    public async Task ChangeResult(ObservableCollection<string>? checkedChoices)
    {
        if (checkedChoices == null)
        {
            return;
        }
        
        // Item changes are made on the main thread, and Result is left untouched because the flag
        // is set.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            _isInitializing = true;
            
            foreach (var item in ChoiceItems)
            {
                item.IsChecked = checkedChoices.Contains(item.Text);
            }
            
            _isInitializing = false;
        });
    }
    

    public void Dispose()
    {
        // to eventually  avoid memory leaks for duplicated choices
        UnsubscribeAllChoiceItemHandlers();
        
        // it avoids memory leaks for duplicated view models
        if (BindingContext is SurveyViewModel viewModel && _viewModelPropertyChangedHandler != null)
        {
            viewModel.PropertyChanged -= _viewModelPropertyChangedHandler;
            _viewModelPropertyChangedHandler = null;
        }
    }
}
