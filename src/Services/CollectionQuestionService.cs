using System.Linq;
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Services
{
    /// <summary>
    /// Expands "collection" questions into a "collection_introduction" page. Entering or repeating
    /// a collection inserts copies of its nested questions, tagged with the _collection* extension
    /// keys (parent name, description, required flag, instance number, index).
    /// </summary>
    public class CollectionQuestionService : ICollectionQuestionService
    {
        /// <summary>
        /// Declared above the constants it lists, which works because const values are
        /// compile-time. If they became static readonly, textual order would leave them null here.
        /// </summary>
        private static readonly HashSet<string> _collectionMetadataKeys = new HashSet<string>
        {
            COLLECTION_PARENT_KEY,
            COLLECTION_PARENT_DESCRIPTION_KEY,
            COLLECTION_PARENT_REQUIRED_KEY,
            COLLECTION_INSTANCE_KEY,
            COLLECTION_INDEX_KEY
        };

        /// <summary>
        /// Copies every extension value except the collection tags, so the caller sets fresh tags.
        /// A null ExtensionData copies nothing.
        /// </summary>
        private static void CopyNonCollectionExtensionData(QuestionModel source, QuestionModel target)
        {
            if (source.ExtensionData == null)
            {
                return;
            }

            foreach (var keyValue in source.ExtensionData)
            {
                if (!_collectionMetadataKeys.Contains(keyValue.Key))
                {
                    target.SetExtensionValue(keyValue.Key, keyValue.Value);
                }
            }
        }

        // Extension keys used by collection feature to track orchestration state
        private const string COLLECTION_PARENT_KEY = "_collectionParent";
        private const string COLLECTION_PARENT_DESCRIPTION_KEY = "_collectionParentDescription";
        private const string COLLECTION_PARENT_REQUIRED_KEY = "_collectionParentRequired";
        private const string COLLECTION_INSTANCE_KEY = "_collectionInstance";
        private const string COLLECTION_INDEX_KEY = "_collectionIndex";

        /// <summary>
        /// Rebuilds the list in order. A collection becomes one introduction page, or is dropped if
        /// it has no nested questions or already has instances in the form. The type match ignores
        /// case, and a null Type counts as non-collection. Example: [A, Coll(2 nested), B] becomes
        /// [A, Intro, B].
        /// </summary>
        public void ExpandCollectionQuestions(Form form)
        {
            if (form?.Questions == null || form.Questions.Count == 0)
            {
                return;
            }

            // A new list replaces form.Questions at the end instead of editing the list while
            // iterating it.
            var expandedQuestions = new List<QuestionModel>();

            for (int i = 0; i < form.Questions.Count; i++)
            {
                var question = form.Questions[i];

                // Check if this is a collection question
                if (question.Type?.ToLowerInvariant() == "collection")
                {
                    // Get the nested questions
                    var nestedQuestions = question.GetNestedQuestions();

                    // Check if this collection has already been expanded
                    // by looking for existing questions that belong to it
                    var hasCollectionInstances = HasCollectionInstances(form.Questions, question.Name);

                    // If no instances exist yet, create an introduction page to display first
                    if (nestedQuestions.Count > 0 && !hasCollectionInstances)
                    {
                        // Create a collection_introduction question model
                        var introduction = new QuestionModel
                        {
                            Name = question.Name,
                            Description = question.Description,
                            Type = "collection_introduction",
                            Required = question.Required,
                            Identifier = false
                        };
                        // Store the nested questions so EnterCollection can access them
                        introduction.SetNestedQuestions(nestedQuestions);
                        // The introduction keeps the collection's Name; EnterCollection stores it
                        // as the parent key on each instance.
                        expandedQuestions.Add(introduction);
                    }
                }
                else
                {
                    // Non-collection question, add as-is
                    expandedQuestions.Add(question);
                }
            }

            form.Questions = expandedQuestions;
        }

        /// <summary>
        /// Checks if any collection instances exist for a given collection name
        /// </summary>
        private bool HasCollectionInstances(List<QuestionModel> questions, string collectionName)
        {
            if (string.IsNullOrEmpty(collectionName))
                return false;

            return questions.Any(q => q.GetExtensionValue<string>(COLLECTION_PARENT_KEY) == collectionName);
        }

        /// <summary>
        /// Rebuilds an introduction from removed instance questions. Parent data comes from the
        /// first question only, so all items should belong to one collection. Returns null for an
        /// empty list or a missing parent tag.
        /// </summary>
        public QuestionModel? RecreateIntroductionPage(List<QuestionModel> deletedQuestions)
        {
            if (deletedQuestions == null || deletedQuestions.Count == 0)
                return null;

            var firstQuestion = deletedQuestions.FirstOrDefault();
            if (firstQuestion == null)
                return null;

            var collectionParent = firstQuestion.GetExtensionValue<string>(COLLECTION_PARENT_KEY);
            var collectionParentDescription = firstQuestion.GetExtensionValue<string>(COLLECTION_PARENT_DESCRIPTION_KEY);
            var isRequired = firstQuestion.GetExtensionValue<bool>(COLLECTION_PARENT_REQUIRED_KEY);

            if (string.IsNullOrEmpty(collectionParent))
                return null;

            // Extract the original nested questions from deleted questions
            var nestedQuestionsList = deletedQuestions.Select(q =>
            {
                var copy = new QuestionModel
                {
                    Name = q.Name,
                    Description = q.Description,
                    Type = q.Type,
                    Required = q.Required,
                    Choices = q.Choices != null
                        ? new List<string>(q.Choices)
                        : null,
                    Identifier = q.Identifier
                };
                // Copy non-collection extension data
                CopyNonCollectionExtensionData(q, copy);
                // Result is not copied, so the rebuilt template carries no answers.
                return copy;
            }).ToList();

            // Recreate the introduction page
            var introduction = new QuestionModel
            {
                Name = collectionParent,
                Description = collectionParentDescription ?? string.Empty,
                Type = "collection_introduction",
                Required = isRequired,
                Identifier = false
            };
            introduction.SetNestedQuestions(nestedQuestionsList);

            return introduction;
        }

        /// <summary>
        /// Out-of-range indexes and a null form return null.
        /// </summary>
        public string? GetParentCollectionName(Form form, int questionIndex)
        {
            if (form?.Questions == null || questionIndex < 0 || questionIndex >= form.Questions.Count)
            {
                return null;
            }

            return form.Questions[questionIndex].GetExtensionValue<string>(COLLECTION_PARENT_KEY);
        }

        public string? GetParentCollectionDescription(Form form, int questionIndex)
        {
            if (form?.Questions == null || questionIndex < 0 || questionIndex >= form.Questions.Count)
            {
                return null;
            }

            return form.Questions[questionIndex].GetExtensionValue<string>(COLLECTION_PARENT_DESCRIPTION_KEY);
        }

        public bool IsParentCollectionRequired(Form form, int questionIndex)
        {
            if (form?.Questions == null || questionIndex < 0 || questionIndex >= form.Questions.Count)
            {
                // An out-of-range index is reported as required.
                return true; // Default to required for safety
            }

            return form.Questions[questionIndex].GetExtensionValue<bool>(COLLECTION_PARENT_REQUIRED_KEY);
        }

        /// <summary>
        /// True only for the final question of the highest-numbered instance. Example: instance 0
        /// at 2-4 and instance 1 at 5-7 gives true for 7 and false for 4.
        /// </summary>
        public bool IsLastNestedQuestionInCollection(Form form, int questionIndex)
        {
            if (form?.Questions == null || questionIndex < 0 || questionIndex >= form.Questions.Count)
            {
                return false;
            }

            var question = form.Questions[questionIndex];
            var collectionInstance = question.GetExtensionValue<int>(COLLECTION_INSTANCE_KEY);

            // Find the highest instance number for this collection
            var collectionParent = question.GetExtensionValue<string>(COLLECTION_PARENT_KEY);
            if (string.IsNullOrEmpty(collectionParent))
            {
                return false; // Not part of a collection
            }

            // Starts at this question's own instance so a lone instance counts as the highest.
            int maxInstance = collectionInstance;
            for (int i = 0; i < form.Questions.Count; i++)
            {
                var q = form.Questions[i];
                var qParent = q.GetExtensionValue<string>(COLLECTION_PARENT_KEY);
                var qInstance = q.GetExtensionValue<int>(COLLECTION_INSTANCE_KEY);

                if (qParent == collectionParent && qInstance > maxInstance)
                {
                    maxInstance = qInstance;
                }
            }

            // This is the last if it's the highest instance AND it's the last question in its run
            if (collectionInstance != maxInstance)
            {
                return false;
            }

            // Check if this is the last question in the collection instance
            if (questionIndex + 1 >= form.Questions.Count)
            {
                return true; // End of all questions
            }

            var nextQuestion = form.Questions[questionIndex + 1];
            var nextParent = nextQuestion.GetExtensionValue<string>(COLLECTION_PARENT_KEY);
            var nextInstance = nextQuestion.GetExtensionValue<int>(COLLECTION_INSTANCE_KEY);

            // This is the last question if the next question doesn't belong to this same collection instance
            return nextParent != collectionParent || nextInstance != collectionInstance;
        }

        /// <summary>
        /// Copies the whole instance containing questionIndex and inserts it directly after,
        /// numbered instance + 1. Returns the insertion index, or -1 if the question is not in a
        /// collection.
        /// </summary>
        public int RepeatCollection(Form form, int questionIndex)
        {
            if (form?.Questions == null || questionIndex < 0 || questionIndex >= form.Questions.Count)
            {
                return -1;
            }

            var question = form.Questions[questionIndex];
            var collectionParent = question.GetExtensionValue<string>(COLLECTION_PARENT_KEY);
            var collectionParentDescription = question.GetExtensionValue<string>(COLLECTION_PARENT_DESCRIPTION_KEY);

            if (string.IsNullOrEmpty(collectionParent))
            {
                return -1; // Not part of a collection
            }

            // Find all questions in this collection instance
            var collectionInstance = question.GetExtensionValue<int>(COLLECTION_INSTANCE_KEY);
            var instanceQuestions = new List<QuestionModel>();
            int firstIndexOfInstance = -1;

            for (int i = 0; i < form.Questions.Count; i++)
            {
                var q = form.Questions[i];
                var qParent = q.GetExtensionValue<string>(COLLECTION_PARENT_KEY);
                var qInstance = q.GetExtensionValue<int>(COLLECTION_INSTANCE_KEY);

                // Matches by parent name and instance number across the whole form.
                if (qParent == collectionParent && qInstance == collectionInstance)
                {
                    if (firstIndexOfInstance == -1)
                    {
                        firstIndexOfInstance = i;
                    }
                    instanceQuestions.Add(q);
                }
            }

            if (instanceQuestions.Count == 0)
            {
                return -1; // No questions found in this instance
            }

            // Find the insertion point - right after this instance
            int insertionIndex = firstIndexOfInstance + instanceQuestions.Count;

            // Create a new instance of all questions with updated instance numbering
            var newQuestions = new List<QuestionModel>();
            // The insertion point assumes the instance's questions are contiguous. Example: an
            // instance at 3-5 inserts at 6, with index tags 6, 7 and 8.
            foreach (var oldQuestion in instanceQuestions)
            {
                var newInstance = new QuestionModel
                {
                    Name = oldQuestion.Name,
                    Description = oldQuestion.Description,
                    Type = oldQuestion.Type,
                    Required = oldQuestion.Required,
                    Choices = oldQuestion.Choices != null
                        ? new List<string>(oldQuestion.Choices)
                        : null,
                    Result = null, // Reset result for new instance
                    Identifier = oldQuestion.Identifier
                };
                // Plain extension data is copied first so the collection tags set next take
                // precedence.
                CopyNonCollectionExtensionData(oldQuestion, newInstance);

                // Preserve and restore collection metadata - these are internal and set by us, not from JSON
                var required = oldQuestion.GetExtensionValue<bool>(COLLECTION_PARENT_REQUIRED_KEY);
                newInstance.SetExtensionValue(COLLECTION_PARENT_KEY, collectionParent);
                newInstance.SetExtensionValue(COLLECTION_PARENT_DESCRIPTION_KEY, collectionParentDescription ?? string.Empty);
                newInstance.SetExtensionValue(COLLECTION_PARENT_REQUIRED_KEY, required);
                newInstance.SetExtensionValue(COLLECTION_INSTANCE_KEY, collectionInstance + 1);
                newInstance.SetExtensionValue(COLLECTION_INDEX_KEY, insertionIndex + newQuestions.Count);

                newQuestions.Add(newInstance);
            }

            // Insert the new questions at the insertion point
            form.Questions.InsertRange(insertionIndex, newQuestions);

            return insertionIndex;
        }

        /// <summary>
        /// Replaces an introduction page with instance 0 of its nested questions. Returns the same
        /// index, which now holds the first nested question, or -1 for a non-introduction or an
        /// empty template.
        /// </summary>
        public int EnterCollection(Form form, int questionIndex)
        {
            if (form?.Questions == null || questionIndex < 0 || questionIndex >= form.Questions.Count)
            {
                return -1;
            }

            var question = form.Questions[questionIndex];

            // Check if this is a collection_introduction type
            if (question.Type?.ToLowerInvariant() != "collection_introduction")
            {
                return -1;
            }

            // Get the nested questions from the definition
            var nestedQuestions = question.GetNestedQuestions();

            if (nestedQuestions.Count == 0)
            {
                return -1;
            }

            // Create instances of the nested questions with collection metadata
            var instancedQuestions = new List<QuestionModel>();
            foreach (var nestedQuestion in nestedQuestions)
            {
                // Create a copy of the nested question with collection metadata
                var instancedQuestion = new QuestionModel
                {
                    Name = nestedQuestion.Name,
                    Description = nestedQuestion.Description,
                    Type = nestedQuestion.Type,
                    Required = nestedQuestion.Required,
                    Choices = nestedQuestion.Choices != null
                        ? new List<string>(nestedQuestion.Choices)
                        : null,
                    Result = null, // Reset result for new instance
                    Identifier = nestedQuestion.Identifier
                };
                CopyNonCollectionExtensionData(nestedQuestion, instancedQuestion);

                // Preserve and restore collection metadata - these are internal and set by us, not from JSON
                instancedQuestion.SetExtensionValue(COLLECTION_PARENT_KEY, question.Name);
                instancedQuestion.SetExtensionValue(COLLECTION_PARENT_DESCRIPTION_KEY, question.Description);
                instancedQuestion.SetExtensionValue(COLLECTION_PARENT_REQUIRED_KEY, question.Required);
                instancedQuestion.SetExtensionValue(COLLECTION_INSTANCE_KEY, 0); // First instance
                // Example: an introduction at 4 with three nested questions yields index tags 4, 5
                // and 6.
                instancedQuestion.SetExtensionValue(COLLECTION_INDEX_KEY, questionIndex + instancedQuestions.Count);

                instancedQuestions.Add(instancedQuestion);
            }

            // Replace the collection_introduction with the nested question definitions
            form.Questions.RemoveAt(questionIndex);
            // Removing the introduction before inserting lets the nested questions take its slot;
            // the list grows by count - 1.
            form.Questions.InsertRange(questionIndex, instancedQuestions);

            return questionIndex; // Return the index of the first nested question
        }

        /// <summary>
        /// Leaves the introduction in place and returns the next index, or -1 when the introduction
        /// is last.
        /// </summary>
        public int SkipCollection(Form form, int questionIndex)
        {
            if (form?.Questions == null || questionIndex < 0 || questionIndex >= form.Questions.Count)
            {
                return -1;
            }

            var question = form.Questions[questionIndex];

            // Check if this is a collection_introduction
            if (question.Type?.ToLowerInvariant() != "collection_introduction")
            {
                return -1;
            }

            // Move to the next question (after the collection_introduction)
            if (questionIndex + 1 < form.Questions.Count)
            {
                return questionIndex + 1;
            }

            return -1; // No more questions after this
        }

        public bool IsCollectionIntroduction(Form form, int questionIndex)
        {
            if (form?.Questions == null || questionIndex < 0 || questionIndex >= form.Questions.Count)
            {
                return false;
            }

            return form.Questions[questionIndex].Type?.ToLowerInvariant() == "collection_introduction";
        }

        /// <summary>
        /// Intentionally empty: RecreateIntroductionPage restores introductions when they are
        /// needed.
        /// </summary>
        public void CollapseCollectionQuestions(Form form)
        {
            // This is handled by recreating collection_introduction objects when needed
            // No action required
        }
    }
}
