/*
 * A choice's text, which never changes, together with a checked state that bindings can observe.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvnoNex.Models
{
    /// <summary>
    /// A checkable choice of a select question.
    /// </summary>
    public class ChoiceItem : ObservableObject
    {
        private bool _isChecked;

        public ChoiceItem(string text, bool isChecked)
        {
            Text = text;
            _isChecked = isChecked;
        }

        public string Text { get; }

        public bool IsChecked
        {
            get => _isChecked;
            // SetProperty raises PropertyChanged only on a real change. The constructor sets the
            // field directly, so creating the item raises nothing.
            set => SetProperty(ref _isChecked, value);
        }
    }
}
