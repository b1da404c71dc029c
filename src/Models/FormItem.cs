/*
 * A template's display values, with one observable selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvnoNex.Models
{
    /// <summary>
    /// A form template shown on the main page.
    /// </summary>
    public class FormItem : ObservableObject
    {
        private bool _isSelected;

        public string Name { get; set; } = string.Empty;

        public int QuestionCount { get; set; }

        public bool IsEmpty { get; set; }

        public string? VersionText { get; set; }

        public bool HasBackup { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            // Only IsSelected notifies bindings. Changes to the other properties after the item is
            // bound are not announced.
            set => SetProperty(ref _isSelected, value);
        }
    }
}
