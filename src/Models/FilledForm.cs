using CommunityToolkit.Mvvm.ComponentModel;

namespace EvnoNex.Models
{
    /// <summary>
    /// A filled form listed on the entries page, described by its file name.
    /// </summary>
    public class FilledForm : ObservableObject
    {
        private bool _isChecked;

        public string FullFilename { get; set; } = string.Empty;

        /// <summary>The form id taken from the file name.</summary>
        public string Name { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string Time { get; set; } = string.Empty;

        public bool IsUploaded { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
