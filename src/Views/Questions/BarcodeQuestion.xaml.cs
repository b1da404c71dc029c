using EvnoNex.Resources.Enums;
using EvnoNex.ViewModels;
using System.Collections.ObjectModel;


/// <summary>
/// Vue pour les questions de scan de code-barres
/// </summary>
namespace EvnoNex.Views.Questions
{
    public partial class BarcodeQuestion : ContentView
    {
        /// <summary>
        /// Constructeur de la vue BarcodeQuestion
        /// </summary>
        /// <param name="viewModel">ViewModel du sondage</param>
        public BarcodeQuestion(SurveyViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            _ = CheckAndAskPermission();
        }

      


        /// <summary>
        /// Vérifie les permissions de la caméra
        /// </summary>
        private async Task CheckAndAskPermission()
        {
            if (BindingContext is SurveyViewModel vm)
            {
                bool result = await vm.CheckAndAskPermission(NeededPermissions.camera);
                ButtonScan.IsEnabled = result;
                CameraErrorLabel.IsVisible = !result;
                CameraPermissionButton.IsVisible = !result;
            }
            else
            {
                ButtonScan.IsEnabled = false;
            }
        }
      
        /// <summary>
        /// Met à jour le résultat du scan
        /// </summary>
        /// <param name="result">Liste des résultats à afficher</param>
        public async Task ChangeResult(ObservableCollection<string> result)
        {
            if (result == null || result.Count == 0)
                return;
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
            {
                EntryCollection.ItemsSource = result;
            });
        }

        /// <summary>
        /// Appelé lorsque le résultat change dans le champ d'entrée
        /// </summary>
        private void OnResultChanged(object sender, EventArgs e)
        {
            (BindingContext as SurveyViewModel).ResultChanged(sender, e);
        }

        /// <summary>
        /// Gère le clic sur le bouton de scan
        /// </summary>
        private async void OnBarcodeBtnClicked(object sender, EventArgs e)
        {

            var viewModel = (SurveyViewModel)BindingContext;
            int questionIndex = viewModel.CurrentQuestionIndex;

            await CheckAndAskPermission();
            if (ButtonScan.IsEnabled)
                await Shell.Current.GoToAsync($"Barcodescanner?questionIndex={questionIndex}");
        }
        private async void OnSetPermissionClicked(object sender, EventArgs e)
        {
            await (BindingContext as SurveyViewModel).SetPermissions();
            CameraErrorLabel.IsVisible = false;
            CameraPermissionButton.IsVisible = false;
            ButtonScan.IsEnabled = true;
        }
    }
}
