/*
 * Shows the current single-choice question of a SurveyViewModel as a list of checkable ChoiceItem
 * objects and keeps the question's Result in step with that list. Each time the view model reports
 * a new CurrentQuestion, the list is rebuilt, and the item whose text equals the stored Result
 * starts checked. Each item gets a handler that is recorded so it can be removed later. Checking
 * an item unchecks the others and writes its text to Result, and unchecking the last checked item
 * clears Result. Dispose detaches all these handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using EvnoNex.Models;
using EvnoNex.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace EvnoNex.Views.Questions;

public partial class SelectOneQuestion : ContentView, IDisposable
{
    // Property dans le code-behind
    public static readonly BindableProperty ChoiceItemsProperty = BindableProperty.Create(
        nameof(ChoiceItems),
        typeof(ObservableCollection<ChoiceItem>),
        typeof(SelectOneQuestion),
        new ObservableCollection<ChoiceItem>(),
        BindingMode.TwoWay);

    public ObservableCollection<ChoiceItem> ChoiceItems
    {
        get => (ObservableCollection<ChoiceItem>)GetValue(ChoiceItemsProperty);
        set => SetValue(ChoiceItemsProperty, value);
    }
    
    /// <summary>
    /// Keeps the exact delegate attached to each item, so the same instance can later be
    /// unsubscribed; its keys match the items currently in ChoiceItems.
    /// </summary>
    private readonly Dictionary<ChoiceItem, PropertyChangedEventHandler> _choiceItemHandlers = new();
    /// <summary>
    /// While true, item handlers ignore IsChecked changes, so rebuilding the list or changing
    /// checks from code does not write back to Result.
    /// </summary>
    private bool _isInitializing;
    private PropertyChangedEventHandler? _viewModelPropertyChangedHandler;

    // Constructeur avec dépendance injectée dans le code-behind
    public SelectOneQuestion(SurveyViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;
        ChoiceItems = new();

        // Kept in a field because Dispose must remove this same delegate instance from the view
        // model.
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
        if (BindingContext is not SurveyViewModel viewModel ||
            viewModel.CurrentQuestion?.Choices == null)
        {
            return;
        }

        _isInitializing = true;

        // Nettoyer AVANT de clear la collection
        UnsubscribeAllChoiceItemHandlers();

        // Only a string Result can mark an item; a Result of any other type leaves every item
        // unchecked. For example, Result "Yes" with choices "Yes" and "No" checks only the first.
        string? currentResult = viewModel.CurrentQuestion.Result as string;

        ChoiceItems.Clear();

        foreach (var choice in viewModel.CurrentQuestion.Choices)
        {
            bool isChecked = currentResult == choice;
            var item = new ChoiceItem(choice, isChecked);

            // Stocker le handler pour le retirer plus tard
            PropertyChangedEventHandler handler = (s, e) =>
            {
                if (e.PropertyName == nameof(ChoiceItem.IsChecked) && !_isInitializing)
                {
                    UpdateQuestionResult(s as ChoiceItem);
                }
            };

            _choiceItemHandlers[item] = handler;
            item.PropertyChanged += handler;

            ChoiceItems.Add(item);
        }

        _isInitializing = false;
    }

    // Libérer les handlers individuels
    private void UnsubscribeAllChoiceItemHandlers()
    {
        foreach (var pair in _choiceItemHandlers)
        {
            pair.Key.PropertyChanged -= pair.Value;
        }
        _choiceItemHandlers.Clear();
    }

    private void UpdateQuestionResult(ChoiceItem? changedItem)
    {
        if (BindingContext is not SurveyViewModel viewModel ||
            viewModel.CurrentQuestion == null ||
            changedItem == null)
        {
            return;
        }

        if (changedItem.IsChecked)
        {
            // Without this flag, unchecking a sibling would call this method again, and its else
            // branch could clear the Result that is about to be set.
            _isInitializing = true;
            foreach (var item in ChoiceItems)
            {
                if (item != changedItem && item.IsChecked)
                {
                    item.IsChecked = false;
                }
            }
            _isInitializing = false;
            viewModel.CurrentQuestion.Result = changedItem.Text;
        }
        else
        {
            // Result is cleared only when no other item is still checked, so an uncheck caused by
            // switching choices keeps the new value.
            bool anyChecked = ChoiceItems.Any(c => c != changedItem && c.IsChecked);
            if (!anyChecked)
            {
                viewModel.CurrentQuestion.Result = null;
            }
        }
    }

    /// <summary>
    /// Sets the checks from a result value on the main thread, with handlers muted, so Result is
    /// not changed here; a null or empty result unchecks every item.
    /// </summary>
    public async Task ChangeResult(string result)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            _isInitializing = true;
            foreach (var item in ChoiceItems)
            {
                item.IsChecked = !string.IsNullOrEmpty(result) && item.Text == result;
            }
            _isInitializing = false;
        });
    }

    public void Dispose()
    {
        // Appeler UnsubscribeAllChoiceItemHandlers pour Dispose aussi
        UnsubscribeAllChoiceItemHandlers();

        // The view model handler is removed only while BindingContext is still the
        // SurveyViewModel; setting the field to null makes a second Dispose skip this step.
        if (BindingContext is SurveyViewModel vm && _viewModelPropertyChangedHandler != null)
        {
            vm.PropertyChanged -= _viewModelPropertyChangedHandler;
            _viewModelPropertyChangedHandler = null;
        }
    }
}
