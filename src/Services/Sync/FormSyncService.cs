/*
 * Synchronizes form templates and filled forms for one user between the local repositories and the
 * portal API. SyncAsync checks for internet access, then imports templates and, only if that
 * succeeds, exports filled forms that have not been uploaded. Both steps run through
 * ExecuteWithAuthRetryAsync, which handles a 401 or 403 by refreshing the session once and
 * repeating the step. Errors are turned into localized text on a FormSyncResult, and
 * GetSyncMessage then builds its user-facing Message from the counts or the error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using EvnoNex.Models;
using EvnoNex.Repositories.Interfaces;
using EvnoNex.Services.Interfaces;
using EvnoNex.Resources.Localization;

namespace EvnoNex.Services
{
    public class FormSyncService
    {
        private readonly IFilledFormRepository _filledFormRepository;
        private readonly IPortalApiService _portalApiService;
        private readonly IFormTemplateRepository _formTemplateRepository;
        private readonly IAuthenticationStateService _authenticationStateService;
        /// <summary>
        /// Optional, so image cleanup and background downloads are skipped when it is not supplied.
        /// </summary>
        private readonly IQuestionImageService? _questionImageService;

        public FormSyncService(
            IFilledFormRepository filledFormRepository,
            IPortalApiService portalApiService,
            IFormTemplateRepository formTemplateRepository,
            IAuthenticationStateService authenticationStateService,
            IQuestionImageService? questionImageService = null)
        {
            _filledFormRepository = filledFormRepository;
            _portalApiService = portalApiService;
            _formTemplateRepository = formTemplateRepository;
            _authenticationStateService = authenticationStateService;
            _questionImageService = questionImageService;
        }

        /// <summary>
        /// Expected sync failures come back as ErrorMessage and Message on the result rather than
        /// as exceptions. Without internet access it returns at once, with all counts left at zero.
        /// </summary>
        public async Task<FormSyncResult> SyncAsync(User user)
        {
            var result = new FormSyncResult();

            if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
            {
                result.ErrorMessage = AppResources.SyncNoInternet;
                result.Message = GetSyncMessage(result);
                return result;
            }
            try
            {
                var importResult = await ExecuteWithAuthRetryAsync(() => ImportFormsAsync(user), RefreshAuthenticationAsync);
                result.ImportedCount = importResult.ImportedCount;
                result.DeletedFormsCount = importResult.DeletedCount;
                if (string.IsNullOrWhiteSpace(result.ErrorMessage))
                {
                    // Export only runs when the import returned normally, because any import
                    // exception jumps straight to a catch below.
                    result.ExportedCount = await ExecuteWithAuthRetryAsync(() => ExportFormsAsync(user), RefreshAuthenticationAsync);
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("Compte désactivé") || ex.Message.Contains("Account has been disabled"))
            {
                // ExecuteWithAuthRetryAsync throws this message when the session refresh succeeded
                // but the retried call still got a 403.
                result.ErrorMessage = AppResources.AccountDeactivited;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 gets here when the token refresh failed and the original error was
                // rethrown, or when the retry after a refresh also got a 401.
                result.ErrorMessage = AppResources.SessionExpired;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                // A 403 gets here only when the token refresh failed, because a 403 on the retry
                // is wrapped as the disabled-account error instead.
                result.ErrorMessage = AppResources.RefusedAcces;
            }
            catch (Exception ex)
            {
                // Also receives the wrapped timeout and HTTP errors from ImportFormsAsync and the
                // error ExportFormsAsync throws when every export failed. Each is shown through
                // SyncUnexpectedError with its own message.
                result.ErrorMessage = string.Format(AppResources.SyncUnexpectedError, ex.Message);
            }

            result.Message = GetSyncMessage(result);
            return result;
        }


        /// <summary>
        /// Returns how many templates were imported and how many local ones were removed. Image
        /// deletion runs first, on the same fetched list, before RemoveNotActiveForms changes the
        /// local templates.
        /// </summary>
        private async Task<(int ImportedCount, int DeletedCount)> ImportFormsAsync(User user)
        {
            try
            {
                var forms = await _portalApiService.ImportForms(user);

                // Delete question images for forms that will be removed
                if (_questionImageService != null)
                {
                    _formTemplateRepository.DeleteQuestionImagesForRemovedForms(forms, _questionImageService);
                }

                // Désactive (supprime) du local les formulaires absents de l'API ou non actifs
                var deletedCount = _formTemplateRepository.RemoveNotActiveForms(forms);

                int importedCount = 0;
                // An empty server list skips the import and leaves importedCount at 0, but removal
                // has already run against that empty list.
                if (forms.Count > 0)
                {
                    // Only active forms are passed to the background image download, which is not
                    // awaited here.
                    importedCount = await _formTemplateRepository.ImportForms(forms);

                    // Start background download of question images for images with remote URLs
                    _questionImageService?.StartBackgroundDownloadForForms(user, forms.Where(form => form.IsActive));
                }

                return (importedCount, deletedCount);
            }
            catch (TaskCanceledException ex)
            {
                throw new Exception(string.Format(AppResources.SyncTimeoutError, ex.Message));
            }
            catch (HttpRequestException ex) when (ex.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
            {
                // The filter lets 401 and 403 through with their status code, so
                // ExecuteWithAuthRetryAsync can still see them and refresh the session. Other HTTP
                // errors, like timeouts, become plain exceptions with localized text.
                throw new Exception(string.Format(AppResources.SyncHttpError, ex.Message));
            }
        }

        /// <summary>
        /// Each pending form is exported and marked on its own, so one failure does not stop the
        /// rest. It throws only when nothing succeeded. For example, with 3 pending forms and 1
        /// failure it returns 2 and the failure is only logged; if all 3 fail it throws
        /// SyncExportMultipleError with the count 3.
        /// </summary>
        private async Task<int> ExportFormsAsync(User user)
        {
            var notUploadedForms = await _filledFormRepository.GetNotUploadedFilledForms();
            int exported = 0;
            var errors = new List<string>();

            foreach (var form in notUploadedForms)
            {
                if (form != null)
                {
                    try
                    {
                        await _portalApiService.ExportForms(user, form);
                        // A form is marked as uploaded only after ExportForms completes without an
                        // exception, so a failed form stays pending for the next sync.
                        _filledFormRepository.MarkAsUploaded(form);
                        exported++;
                    }
                    catch (HttpRequestException authEx) when (authEx.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    {
                        // The retry calls ExportFormsAsync again from the start, which queries the
                        // not-uploaded forms anew.
                        throw; // ExecuteWithAuthRetryAsync refreshes the token and exports again
                    }
                    catch (TaskCanceledException timeoutEx)
                    {
                        Console.WriteLine(string.Format(AppResources.SyncTimeoutExportLog, form.Title, timeoutEx.Message));
                        errors.Add(form.Title);
                    }
                    catch (HttpRequestException httpEx)
                    {
                        Console.WriteLine(string.Format(AppResources.SyncHttpExportLog, form.Title, httpEx.Message));
                        errors.Add(form.Title);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format(AppResources.SyncExportGeneralLog, form.Title, ex.Message));
                        errors.Add(form.Title);
                    }
                }
            }

            // Si toutes les exportations ont échoué, lever une exception
            if (errors.Count > 0 && exported == 0)
            {
                // One failure names that form's title. Several failures give only their count.
                throw new Exception(
                    errors.Count == 1
                        ? string.Format(AppResources.SyncExportSingleError, errors[0])
                        : string.Format(AppResources.SyncExportMultipleError, errors.Count));
            }

            return exported;
        }

        /// <summary>
        /// An error overrides all counts. For example, imported 3, exported 0 and deleted 1 gives
        /// the import-only text plus the deleted-template text. Imported 0, exported 0 and deleted
        /// 2 gives only the deleted text, because the nothing-to-sync case requires zero deletions.
        /// </summary>
        private static string GetSyncMessage(FormSyncResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                return $"{AppResources.Error}: {result.ErrorMessage}";
            }

            var parts = new List<string>();
            
            if (result.ImportedCount > 0 && result.ExportedCount > 0)
            {
                parts.Add(string.Format(AppResources.SyncSuccess, result.ImportedCount, result.ExportedCount));
            }
            else if (result.ImportedCount == 0 && result.ExportedCount > 0)
            {
                parts.Add(string.Format(AppResources.OnlyExportSuccess, result.ExportedCount));
            }
            else if (result.ImportedCount > 0 && result.ExportedCount == 0)
            {
                parts.Add(string.Format(AppResources.OnlyImportSuccess, result.ImportedCount));
            }
            else if (result.ImportedCount == 0 && result.ExportedCount == 0 && result.DeletedFormsCount == 0)
            {
                parts.Add(AppResources.NothingToSync);
            }

            if (result.DeletedFormsCount > 0)
            {
                // The string already starts with a space, so joining it with a space leaves two
                // spaces after any earlier part.
                parts.Add($" {string.Format(AppResources.DeletedTemplate, result.DeletedFormsCount)}");
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Exécute une opération avec gestion automatique des erreurs d'authentification (HTTP 401/403)
        /// Tente de rafraîchir le token si l'API retourne une erreur d'authentification
        /// </summary>
        private async Task<T> ExecuteWithAuthRetryAsync<T>(Func<Task<T>> operation, Func<Task<bool>> refreshToken)
        {
            // The operation is retried at most once, and only after a successful refresh. Any work
            // the first attempt finished before failing is not undone.
            try
            {
                return await operation();
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.Forbidden)
            {
                Console.WriteLine($"Auth error ({ex.StatusCode}). Attempting token refresh...");
                
                // Tenter de rafraîchir le token
                var refreshSuccess = await refreshToken();
                
                if (refreshSuccess)
                {
                    Console.WriteLine("Token refreshed successfully. Retrying operation...");
                    // Retenter l'opération avec le nouveau token
                    try
                    {
                        return await operation();
                    }
                    catch (HttpRequestException retryEx) when (retryEx.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // A 403 after a fresh token is treated as a disabled account; SyncAsync
                        // matches this exact message.
                        throw new InvalidOperationException("Account has been disabled", retryEx);
                    }
                }
                else
                {
                    Console.WriteLine("Token refresh failed.");
                    // Rethrows the original 401 or 403 so SyncAsync can map it to an expired
                    // session or refused access.
                    throw;
                }
            }
        }

        /// <summary>
        /// Rafraîchit le token d'authentification en recréant la session
        /// </summary>
        private async Task<bool> RefreshAuthenticationAsync()
        {
            try
            {
                // Utilise le service d'état d'authentification pour rafraîchir le token
                await _authenticationStateService.RefreshAuthenticationStateAsync(forceRefresh: true);
                // The refresh counts as successful only if the state service reports a connection
                // and a current user.
                return _authenticationStateService.IsConnected && _authenticationStateService.CurrentUser != null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Authentication refresh failed: {ex.Message}");
                // Any refresh exception is logged and reported as false, so the caller rethrows
                // the original auth error instead of this one.
                return false;
            }
        }
    }

    /// <summary>
    /// The counts default to 0 and the strings default to empty. SyncAsync and GetSyncMessage treat
    /// an empty or whitespace ErrorMessage as success.
    /// </summary>
    public class FormSyncResult
    {
        public int ImportedCount { get; set; }
        public int ExportedCount { get; set; }
        public int DeletedFormsCount { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
