using EvnoNex.Models;
using EvnoNex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace EvnoNex.Services;

/// <summary>
/// Service for connecting and exporting or importing forms on a form portal.
/// </summary>
class PortalApiService : IPortalApiService
{
    /// <summary>
    /// Client that will be used to make HTTP requests.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILicenseSpringService _licenseSpringService;
    private readonly ApiSettings _apiSettings;
    private readonly JsonSerializerOptions _jsonOptions;
    private const int MAX_RETRY_ATTEMPTS = 3;
    private const int INITIAL_RETRY_DELAY_MS = 1000;
    
    /// <summary>
    /// Instanciates a new PortalApiService.
    /// </summary>
    /// <param name="httpClient">HttpClient that will be used for making requests.</param>
    /// <param name="licenseSpringService">Service used to check for active license.</param>
    /// <param name="apiSettings">API configuration settings.</param>
    public PortalApiService(HttpClient httpClient, ILicenseSpringService licenseSpringService, ApiSettings apiSettings)
    {
        _httpClient = httpClient;
        _licenseSpringService = licenseSpringService;
        _apiSettings = apiSettings;
        // Reading ignores property-name case, while writing, as in the export payload, uses
        // camelCase names.
        _jsonOptions = new JsonSerializerOptions 
        { 
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Combines BaseUrl with a relative path, ensuring no double slashes in the URL.
    /// </summary>
    /// <param name="relativePath">The relative path to append (e.g., "/Auth/login")</param>
    /// <returns>The complete Uri</returns>
    private Uri CombineUri(string relativePath)
    {
        var baseUrl = _apiSettings.EffectiveBaseUrl;
        
        // Ensure baseUrl doesn't end with slash and relativePath doesn't start with slash
        if (baseUrl.EndsWith('/'))
        {
            // TrimEnd removes every trailing slash, not just one.
            baseUrl = baseUrl.TrimEnd('/');
        }
        
        if (relativePath.StartsWith('/'))
        {
            relativePath = relativePath.TrimStart('/');
        }
        
        // String concatenation keeps any path in the base URL. A base of "x/api/" and a path of
        // "/Auth/login" give "x/api/Auth/login", and a query string in the path is kept as well. A
        // base that is not absolute makes the Uri constructor throw.
        return new Uri(baseUrl + "/" + relativePath);
    }

    /// <summary>
    /// Determines if an HTTP exception is transient and should be retried.
    /// </summary>
    /// <param name="ex">The exception to check</param>
    /// <returns>True if the operation should be retried</returns>
    private static bool IsTransientError(Exception ex)
    {
        // TaskCanceledException is how HttpClient reports its own timeout. A null StatusCode means
        // no response was received at all. 401 and 403 are deliberately not listed, so auth
        // failures reach the caller on the first attempt.
        return ex is TaskCanceledException
            || (ex is HttpRequestException httpEx && (
                httpEx.StatusCode == null
                || httpEx.StatusCode == System.Net.HttpStatusCode.RequestTimeout
                || httpEx.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                || httpEx.StatusCode == System.Net.HttpStatusCode.GatewayTimeout));
    }

    /// <summary>
    /// Determines if an HTTP exception indicates an auth error (401, 403).
    /// </summary>
    private static bool IsAuthError(Exception ex)
    {
        return ex is HttpRequestException httpEx
            && (httpEx.StatusCode == System.Net.HttpStatusCode.Unauthorized
                || httpEx.StatusCode == System.Net.HttpStatusCode.Forbidden);
    }

    /// <summary>
    /// Attempts to extract an error message from the response content.
    /// </summary>
    private async Task<string?> GetErrorMessageFromResponseAsync(HttpResponseMessage response)
    {
        try
        {
            var content = await response.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(content))
            {
                // Any parse failure is caught below, as are a non-object root and a non-string
                // "message". All of these give null.
                using var doc = System.Text.Json.JsonDocument.Parse(content);
                if (doc.RootElement.TryGetProperty("message", out var messageElement))
                {
                    return messageElement.GetString();
                }
            }
        }
        catch
        {
            // Response is not JSON or doesn't have a message field
        }
        return null;
    }

    /// <summary>
    /// Retries an operation with exponential backoff for transient errors.
    /// </summary>
    /// <typeparam name="T">The return type of the operation</typeparam>
    /// <param name="operation">The async operation to execute</param>
    /// <param name="operationName">Name of the operation for logging</param>
    /// <returns>The result of the operation</returns>
    private async Task<T?> ExecuteWithRetryAsync<T>(Func<Task<T>> operation, string operationName)
    {
        Exception? lastException = null;

        // MAX_RETRY_ATTEMPTS counts every attempt, including the first. The delays are 1000 ms
        // after attempt 1 and 2000 ms after attempt 2. The filter lets the last attempt's error,
        // and any non-transient error, propagate straight from inside the loop.
        for (int attempt = 0; attempt < MAX_RETRY_ATTEMPTS; attempt++)
        {
            try
            {
                return await operation();
            }
            catch (Exception ex) when (IsTransientError(ex) && attempt < MAX_RETRY_ATTEMPTS - 1)
            {
                lastException = ex;
                int delayMs = INITIAL_RETRY_DELAY_MS * (int)Math.Pow(2, attempt);
                Console.WriteLine($"{operationName} attempt {attempt + 1} failed: {ex.Message}. Retrying in {delayMs}ms...");
                await Task.Delay(delayMs);
            }
        }

        throw lastException ?? new Exception($"{operationName} failed after {MAX_RETRY_ATTEMPTS} attempts");
    }

    /// <summary>
    /// Gets a User with an access token using an username and a password.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="password">The password.</param>
    /// <returns>User.</returns>
    public async Task<User?> GetUserByUsernameAndPasswordAsync(string username, string password)
    {
        try
        {
            var body = new MultipartFormDataContent
            {
                { new StringContent(username), "Email" },
                { new StringContent(password), "Password" }
            };

            var login = await _httpClient.PostAsync(CombineUri("/Auth/login"), body);

            // Failed logins still return a User, with a Token beginning "Error". IsConnected
            // relies on that prefix to tell them apart from real tokens. A null return means an
            // exception or a missing accessToken.
            if (!login.IsSuccessStatusCode)
            {
                // Check if it's a 403 Forbidden (account might be disabled)
                if (login.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    var errorMessage = await GetErrorMessageFromResponseAsync(login);
                    if (errorMessage != null && errorMessage.Contains("Compte désactivé"))
                    {
                        return new User
                        {
                            Username = username,
                            Password = password,
                            Token = "Error: Compte désactivé"
                        };
                    }
                }

                return new User
                {
                    Username = username,
                    Password = password,
                    Token = "Error logging in"
                };
            }

            string res = await login.Content.ReadAsStringAsync();

            using var jsonDoc = JsonDocument.Parse(res);
            if (!jsonDoc.RootElement.TryGetProperty("accessToken", out JsonElement token) || token.ValueKind == JsonValueKind.Null)
                return null;

            // GetString throws if accessToken is not a JSON string. The outer catch turns that
            // into a null return.
            string tokenValue = token.GetString() ?? string.Empty;

            var user = new User
            {
                Username = username,
                Password = password,
                Token = tokenValue
            };

            // SendLicense swallows its own errors, so a failed device registration never fails the
            // login.
            await SendLicense(user);
            return user;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Authentication error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Imports all the FormModels associated to the user with all their associated QuestionsModel.
    /// </summary>
    /// <param name="user">The user that will be imported from.</param>
    /// <returns>A list of FormModels.</returns>
    public async Task<List<Form>?> ImportForms(User user)
    {
        return await ExecuteWithRetryAsync(async () =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CombineUri("/Forms/Filled"));
            // Each attempt builds a new HttpRequestMessage inside the lambda, because a request
            // message can only be sent once.
            request.Headers.Add("Authorization", "Bearer " + user.Token);

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var jsonString = await response.Content.ReadAsStringAsync();
            return await DeserializeFormsWithCollectionsAsync(jsonString);
        }, "ImportForms");
    }

    /// <summary>
    /// Enhanced deserialization that properly handles nested collections.
    /// </summary>
    /// <param name="jsonString">The JSON string to deserialize.</param>
    /// <returns>List of Forms with properly deserialized nested questions.</returns>
    private async Task<List<Form>?> DeserializeFormsWithCollectionsAsync(string jsonString)
    {
        try
        {
            using var jsonDoc = JsonDocument.Parse(jsonString);

            var forms = new List<Form>();

            foreach (var formElement in jsonDoc.RootElement.EnumerateArray())
            {
                // Use async processing for each form
                var form = await ProcessFormJsonElementAsync(formElement);
                if (form != null)
                    forms.Add(form);
            }

            return forms;
        }
        catch (Exception)
        {
            // Fallback to standard deserialization
            return JsonSerializer.Deserialize<List<Form>>(jsonString, _jsonOptions) ?? new List<Form>();
        }
    }

    /// <summary>
    /// Processes a single form JSON element, handling nested collections.
    /// </summary>
    /// <param name="formElement">The JSON element representing a form.</param>
    /// <returns>Form with properly deserialized questions.</returns>
    private async Task<Form?> ProcessFormJsonElementAsync(JsonElement formElement)
    {
        try
        {
            var form = JsonSerializer.Deserialize<Form>(formElement.GetRawText(), _jsonOptions);

            if (form == null)
                return null;

            // Process questions with enhanced collection handling
            if (formElement.TryGetProperty("questions", out var questionsElement))
            {
                form.Questions = await ProcessQuestionsArrayAsync(questionsElement);
            }

            return form;
        }
        catch (Exception)
        {
            // Any failure here, including a non-array "questions" value, drops the whole form from
            // the imported list without logging.
            return null;
        }
    }

    /// <summary>
    /// Processes an array of questions, with special handling for collections.
    /// </summary>
    /// <param name="questionsElement">The JSON element containing the questions array.</param>
    /// <returns>List of processed QuestionModels.</returns>
    private async Task<List<QuestionModel>> ProcessQuestionsArrayAsync(JsonElement questionsElement)
    {
        var questions = new List<QuestionModel>();

        foreach (var questionElement in questionsElement.EnumerateArray())
        {
            var question = await ProcessQuestionElementAsync(questionElement);
            if (question != null)
            {
                questions.Add(question);
            }
        }

        return questions;
    }

    /// <summary>
    /// Processes a single question JSON element.
    /// </summary>
    /// <param name="questionElement">The JSON element representing a question.</param>
    /// <returns>Processed QuestionModel.</returns>
    private async Task<QuestionModel?> ProcessQuestionElementAsync(JsonElement questionElement)
    {
        try
        {
            var question = JsonSerializer.Deserialize<QuestionModel>(questionElement.GetRawText(), _jsonOptions);

            if (question == null)
                return null;

            // Special handling for collections - process nested questions
            if (question.Type?.ToLowerInvariant() == "collection")
            {
                if (questionElement.TryGetProperty("questions", out var nestedQuestionsElement))
                {
                    var nestedQuestions = await ProcessQuestionsArrayAsync(nestedQuestionsElement);
                    question.SetNestedQuestions(nestedQuestions);
                }
            }

            return question;
        }
        catch (Exception ex)
        {
            // A question that fails to deserialize is logged and left out, so the returned list
            // can be shorter than the JSON array.
            Console.WriteLine($"Error processing question element: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Exports a FormModel to the portal linked to the given User using a POST request.
    /// </summary>
    /// <param name="user">User.</param>
    /// <param name="form">The FormModel that is to be exported.</param>
    /// <returns>Task.</returns>
    /// <exception cref="Exception">In case the export fails.</exception>
    public async Task ExportForms(User user, Form form)
    {
        // The form is cloned first so that image conversion and restructuring never change the
        // caller's instance. Both run once, outside the retry loop.
        var formToUpload = form.Clone();
        await formToUpload.ConvertImageToBase64();

        PrepareFormForApiExport(formToUpload);

        await ExecuteWithRetryAsync(async () =>
        {
            Console.WriteLine("=== HTTP POST DEBUG START ===");

            using var request = new HttpRequestMessage(HttpMethod.Post, CombineUri("/Forms/Templates"));
            request.Headers.Add("Authorization", "Bearer " + user.Token);

            var jsonContent = JsonSerializer.Serialize(formToUpload, _jsonOptions);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            Console.WriteLine($"HTTP Status Code: {response.StatusCode}");

            // The body is read before EnsureSuccessStatusCode so that it is logged even for
            // failing statuses.
            var responseContent = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"Response Content: {responseContent}");

            response.EnsureSuccessStatusCode();

            Console.WriteLine("=== HTTP POST DEBUG END ===");
            // The value only satisfies Func<Task<T>>; ExportForms discards it.
            return true;
        }, $"ExportForm '{form.Title}'");
    }

    /// <summary>
    /// Creates template questions by removing result values.
    /// </summary>
    private static List<QuestionModel> CreateTemplateQuestions(List<QuestionModel> questions)
    {
        var templateQuestions = new List<QuestionModel>();

        foreach (var question in questions)
        {
            // Only the properties set here are carried over. Choices is copied into a new list so
            // that template and source do not share it.
            var templateQuestion = new QuestionModel
            {
                Name = question.Name,
                Description = question.Description,
                Type = question.Type,
                Required = question.Required,
                Identifier = question.Identifier,
                Choices = question.Choices != null ? new List<string>(question.Choices) : null,
                Result = null // No results in template
            };

            templateQuestions.Add(templateQuestion);
        }

        return templateQuestions;
    }

    /// <summary>
    /// Prepares a Form for API export by converting flat collection questions to nested structure.
    /// Creates Collection QuestionModels for UI rendering.
    /// </summary>
    /// <param name="form">The Form to prepare for export (modified in-place).</param>
    private static void PrepareFormForApiExport(Form form)
    {
        if (form.Questions == null)
            return;

        // Group collection questions by their parent collection
        var collectionGroups = new Dictionary<string, Dictionary<int, List<QuestionModel>>>();
        // Only the first member seen for each parent supplies its description and Required flag;
        // later members' values are ignored.
        var collectionMetadata = new Dictionary<string, (string description, int firstQuestionIndex, bool required)>();

        // Track questions for non-collection questions
        var nonCollectionQuestions = new List<(int index, QuestionModel question)>();

        for (int i = 0; i < form.Questions.Count; i++)
        {
            var question = form.Questions[i];
            var collectionParent = question.GetExtensionValue<string>("_collectionParent");

            if (!string.IsNullOrEmpty(collectionParent))
            {
                // Part of a collection
                var instance = question.GetExtensionValue<int>("_collectionInstance");
                var parentDescription = question.GetExtensionValue<string>("_collectionParentDescription") ?? string.Empty;
                var parentRequired = question.GetExtensionValue<bool>("_collectionParentRequired");
                var originalIndex = question.GetExtensionValue<int>("_collectionIndex");

                // Store metadata from first question of each collection
                if (!collectionMetadata.ContainsKey(collectionParent))
                {
                    collectionMetadata[collectionParent] = (parentDescription, originalIndex, parentRequired);
                }

                // Initialize collection group
                if (!collectionGroups.ContainsKey(collectionParent))
                {
                    collectionGroups[collectionParent] = new Dictionary<int, List<QuestionModel>>();
                }

                // Members are grouped by instance number, and instances are later emitted in
                // ascending key order regardless of their order in the form.
                if (!collectionGroups[collectionParent].ContainsKey(instance))
                {
                    collectionGroups[collectionParent][instance] = new List<QuestionModel>();
                }

                // Create clean question copy and remove collection metadata
                var cleanQuestion = question.Clone();
                cleanQuestion.RemoveExtensionData("_collectionParent");
                cleanQuestion.RemoveExtensionData("_collectionParentDescription");
                cleanQuestion.RemoveExtensionData("_collectionParentRequired");
                cleanQuestion.RemoveExtensionData("_collectionInstance");
                cleanQuestion.RemoveExtensionData("_collectionIndex");

                collectionGroups[collectionParent][instance].Add(cleanQuestion);
            }
            else if (question.Type?.ToLowerInvariant() == "collection_introduction")
            {
                // Standalone collection_introduction - preserve nested questions
                var nestedQuestions = question.GetNestedQuestions();
                
                if (!collectionMetadata.ContainsKey(question.Name ?? string.Empty))
                {
                    collectionMetadata[question.Name ?? string.Empty] = (question.Description ?? string.Empty, i, question.Required);
                }

                // Initialize an entry for this collection_introduction so it can be processed
                if (!collectionGroups.ContainsKey(question.Name ?? string.Empty))
                {
                    collectionGroups[question.Name ?? string.Empty] = new Dictionary<int, List<QuestionModel>>();
                }
            }
            else
            {
                // Regular non-collection question
                nonCollectionQuestions.Add((i, question));
            }
        }

        // Build final questions list
        var finalQuestions = new List<QuestionModel>();
        var processedCollections = new HashSet<string>();

        // The second pass keeps the original order. Regular questions stay where they were, each
        // collection appears once at the position of its first member, and later members are
        // dropped. For example, [A, X(P,1), Y(P,1), X(P,2), B] becomes [A, P with Result
        // [[X,Y],[X]], B].
        for (int i = 0; i < form.Questions.Count; i++)
        {
            var question = form.Questions[i];
            var collectionParent = question.GetExtensionValue<string>("_collectionParent");

            if (question.Type?.ToLowerInvariant() == "collection_introduction")
            {
                // Process standalone collection_introduction - preserve its nested questions
                var templateQuestions = CreateTemplateQuestions(question.GetNestedQuestions());
                // A collection_introduction becomes a collection with no filled instances, and its
                // template is built from its nested questions.
                var collectionModel = new QuestionModel
                {
                    Name = question.Name,
                    Type = "collection",
                    Description = question.Description,
                    Required = question.Required,
                    Identifier = false,
                    Result = new List<List<QuestionModel>>(),
                    Choices = new List<string>()
                };
                collectionModel.SetNestedQuestions(templateQuestions);
                finalQuestions.Add(collectionModel);
            }
            else if (string.IsNullOrEmpty(collectionParent))
            {
                // Regular question - add as is
                finalQuestions.Add(question);
            }
            else if (collectionGroups.ContainsKey(collectionParent) && !processedCollections.Contains(collectionParent))
            {
                // First question of a collection - create Collection wrapper
                var (description, firstIndex, required) = collectionMetadata[collectionParent];

                // Convert instances to Result format: List<List<QuestionModel>>
                var sortedInstances = collectionGroups[collectionParent].OrderBy(kvp => kvp.Key);
                var resultList = new List<List<QuestionModel>>();

                foreach (var instance in sortedInstances)
                {
                    resultList.Add(instance.Value);
                }

                // Create structure template (from first populated instance, but without Result values)
                var questionsTemplate = new List<QuestionModel>();
                // The template comes from the lowest-numbered instance. It stays empty when that
                // instance has no questions.
                if (resultList.Count > 0 && resultList[0].Count > 0)
                {
                    questionsTemplate = CreateTemplateQuestions(resultList[0]);
                }

                // Create Collection QuestionModel
                var collectionQuestion = new QuestionModel
                {
                    Name = collectionParent,
                    Type = "collection",
                    Description = description,
                    Required = required,
                    Identifier = false,
                    Result = resultList,  // List of completed instances
                    Choices = new List<string>()
                };

                // Add pseudo-question with structure template
                collectionQuestion.SetNestedQuestions(questionsTemplate);

                finalQuestions.Add(collectionQuestion);
                processedCollections.Add(collectionParent);
            }
            // Skip questions that are part of collections (they've been grouped)
        }

        // Replace form questions with processed list
        form.Questions.Clear();
        form.Questions.AddRange(finalQuestions);
    }

    /// <summary>
    /// Checks if the user can connect to the server using the info stored in AppSettings.
    /// </summary>
    /// <returns></returns>
    public async Task<bool> IsConnected()
    {
        // Any stored non-blank token counts as connected without contacting the server.
        if(!string.IsNullOrWhiteSpace(await AppSettings.GetTokenAsync()))
            return true;

        try
        {
            string username = await AppSettings.GetUsernameAsync();
            string password = await AppSettings.GetPasswordAsync();

            User? user = await GetUserByUsernameAndPasswordAsync(username,password);

            if (user == null || string.IsNullOrWhiteSpace(user.Token) || user.Token.StartsWith("Error"))
                return false;

            // The token is stored only after a successful login; every failure path returns false
            // and leaves storage untouched.
            await AppSettings.SetTokenAsync(user.Token);

            return true;


        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the client name associated with the given user.
    /// </summary>
    /// <param name="user">The user to get the client name for.</param>
    /// <returns>Client name.</returns>
    public async Task<string?> GetClientName(User user)
    {
        return await ExecuteWithRetryAsync(async () =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CombineUri("/Users/client-name"));
            request.Headers.Add("Authorization", "Bearer " + user.Token);

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            // The response body is returned as-is, without JSON decoding.
            return await response.Content.ReadAsStringAsync();
        }, "GetClientName");
    }

    private async Task SendLicense(User user)
    {
        try
        {
            string licenseNumber = _licenseSpringService.GetLicenseNumber();

            if (string.IsNullOrEmpty(licenseNumber))
                return;

            var uri = CombineUri("/Devices/register/?application=4");

            using var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Headers.Add("Authorization", "Bearer " + user.Token);

            // The license number is sent as a JSON string literal, so it arrives quoted.
            var jsonContent = JsonSerializer.Serialize(licenseNumber);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            // Non-success statuses throw here and are only logged by the catch below.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error sending license: " + ex.Message);
        }
    }

    /// <summary>
    /// Downloads the raw image bytes of a form question from the server for offline caching.
    /// </summary>
    /// <param name="user">The authenticated user.</param>
    /// <param name="id">The question image ID.</param>
    /// <returns>Raw image bytes, or null if the image could not be fetched.</returns>
    public async Task<byte[]?> DownloadQuestionImageBytesAsync(User user, int id)
    {
        try
        {
            var uri = CombineUri($"/Forms/Templates/images/{id}");
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);

            // The Authorization header is sent only when a token is present; user may be null
            // here.
            if (!string.IsNullOrEmpty(user?.Token))
                request.Headers.Add("Authorization", "Bearer " + user.Token);

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync();
            using var json = await JsonDocument.ParseAsync(stream);

            if (!json.RootElement.TryGetProperty("imageData", out var dataElem) || dataElem.ValueKind != JsonValueKind.String)
            {
                Console.WriteLine($"Question image {id}: missing or invalid 'imageData' field in response");
                return null;
            }

            string? base64Data = dataElem.GetString();
            // An empty imageData yields null rather than an empty array.
            if (string.IsNullOrEmpty(base64Data))
                return null;

            // Invalid base64 throws FormatException, which the catch below turns into null.
            return Convert.FromBase64String(base64Data);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error downloading question image {id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Updates the base URL used by the API service.
    /// </summary>
    /// <param name="newBaseUrl">The new base URL to use.</param>
    public void UpdateBaseUrl(string newBaseUrl)
    {
        // The comparison is exact, so a base that differs only by a trailing slash still counts as
        // new; CombineUri trims it anyway.
        if (string.IsNullOrWhiteSpace(newBaseUrl) || _apiSettings.EffectiveBaseUrl == newBaseUrl)
            return;
        // Update the ApiSettings instance
        _apiSettings.EffectiveBaseUrl = newBaseUrl;
    }

}
