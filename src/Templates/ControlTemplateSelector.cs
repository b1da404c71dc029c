/*
 * Two DataTemplateSelector subclasses pick the view for each form item. QuestionTemplateSelector
 * serves the main form and handles both Answer and QuestionGroup items.
 * StoryQuestionTemplateSelector serves the story page and handles only Answer items. Every
 * template is a plain settable property that whoever builds a selector must assign, and any left
 * unset is returned as null. Both selectors map an Answer's FormElementType to a template, split
 * Standard elements by comparing Code with question-type strings read through AppConfig, and
 * return a fresh, nearly empty Grid template when nothing matches. GetCollectionTemplate uses the
 * logger that only OnSelectTemplate assigns, so a selection has to run first.
 */
using EvnoNex.Models;
using Microsoft.Maui.Controls;
using SkiaSharp;
using EvnoNex.ViewModels;
using EvnoNex.Helper_classes;
using Microsoft.Maui.Layouts;
using EvnoNex.Resources.Localization;
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Layouts;
using EvnoNex.Services.Database;
using Microsoft.Maui.Graphics;
using EvnoNex.Utilities;
using Microsoft.Maui.Storage;
using EvnoNex.Services.Logging;
using System.Diagnostics;
using EvnoNex.Services.Collections;
using EvnoNex.Models.Layers;
using EvnoNex.Services;

namespace EvnoNex.Templates
{
	#region Complete Form Question Selector

	/// <summary>
	/// Template selector for form questions that chooses the appropriate template
	/// based on question type and response
	/// </summary>
	public class QuestionTemplateSelector : DataTemplateSelector
	{
		#region Template Definitions

		// Main question templates
		public DataTemplate StandardQuestionTemplate { get; set; }
		public DataTemplate YesNoTemplate { get; set; }
		public DataTemplate ScannerQuestionTemplate { get; set; }
		public DataTemplate TimeTemplate { get; set; }
		public DataTemplate DateQuestionTemplate { get; set; }
		public DataTemplate NumericQuestionTemplate { get; set; }
		public DataTemplate PictureTemplate { get; set; }
		public DataTemplate CameraTemplate { get; set; }
		public DataTemplate TextAreaTemplate { get; set; }
		public DataTemplate DataListTemplate { get; set; }
		public DataTemplate AutoListTemplate { get; set; }
		public DataTemplate HelpTemplate { get; set; }
		public DataTemplate OddballTemplate { get; set; }
		public DataTemplate RepeatingSectionTemplate { get; set; }
		public DataTemplate CollectionTemplate { get; set; }
		public DataTemplate PrinterQuestionTemplate { get; set; }
		public DataTemplate ReadOnlyQuestionTemplate { get; set; }
		public DataTemplate LabelTemplate { get; set; }
		public DataTemplate CalculationTemplate { get; set; }
		public DataTemplate GpsTemplate { get; set; }
		public DataTemplate CommentTemplate { get; set; }
		/// <summary>
		/// OnSelectTemplate returns CollectionsTemplate, not CollectionTemplate, for groups whose
		/// type is CollectionNavigationButtons.
		/// </summary>
		public DataTemplate CollectionsTemplate { get; set; }

		// Collection templates - used for collection-specific display
		public DataTemplate RowCollectionTemplate { get; set; }
		/// <summary>
		/// These two are used for groups with IsCollection set. The group's ViewType and the
		/// configured DefaultCollectionLayout decide between them.
		/// </summary>
		public DataTemplate TableCollectionTemplate { get; set; }

		// Navigation templates
		public DataTemplate CollectionInstanceHeaderTemplate { get; set; }
		/// <summary>
		/// NavigationButtonsTemplate is the default for any non-collection QuestionGroup that
		/// matches no other group case.
		/// </summary>
		public DataTemplate NavigationButtonsTemplate { get; set; }
		public DataTemplate NavigationDotsTemplate { get; set; }
		public DataTemplate NavigationNumbersTemplate { get; set; }
		/// <summary>
		/// This is returned only for non-collection groups with HideSection set whose element type
		/// is none of the three navigation types, because those types are tested first.
		/// </summary>
		public DataTemplate SectionHiddenTemplate { get; set; }

		// Nested templates for question parts
		public DataTemplate QuestionHeaderTemplate { get; set; }
		public DataTemplate QuestionLabelSectionTemplate { get; set; }

		// Shared logger instance
		private ILoggerService _logger;

		#endregion

		#region Constructor

		/// <summary>
		/// Nothing is set up here. Templates arrive through property assignment, and the logger is
		/// fetched during each selection.
		/// </summary>
		public QuestionTemplateSelector()
		{
		}

		#endregion

		#region Template Selection Logic

		/// <summary>
		/// The item is tested as an Answer first, then as a QuestionGroup. The shared _logger field
		/// is refreshed from FileLogger.Instance on every call, which is also what makes it
		/// available to GetCollectionTemplate. An Answer whose type matches no branch leaves its
		/// block, fails the QuestionGroup test and gets the fallback Grid template.
		/// </summary>
		protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
		{
			// Track if we found a valid item
			bool found = false;

			// Get the logger
			_logger = FileLogger.Instance;

			// Check if item is an Answer
			if (item is Answer ans)
			{
				// found only decides whether the final debug trace is written. It never changes
				// which template is returned.
				found = true;

				// First check if this is part of a collection that should be excluded
				if (ans.CollectionRole == CollectionRoles.CollectionMember)
				{
					// Log that we're excluding this template
					_logger.Debug($"Filtering out template for {ans.RegVar} - CollectionMember");
					// Collection members are rejected before any type check, so every Answer with
					// this role gets null here whatever its element type.
					// StoryQuestionTemplateSelector instead filters members by instance limits.
					return null; // Return null to exclude this item completely
				}

				// Enhanced logging to help debug template selection
				_logger.Debug($"QuestionTemplateSelector: Selecting template for {ans.RegVar}");
				// Each selection is written both to the file logger and to the debug output.
				System.Diagnostics.Debug.WriteLine($"DEBUG: QuestionTemplateSelector: Selecting template for {ans.RegVar}");

				_logger.Debug($"Selecting template for {ans.RegVar} with FormElementType={ans.FormElementType}, CollectionRole={ans.CollectionRole}");

				// Standard elements are split further by the question-type codes read from
				// configuration. The Character code and any unrecognised code both give
				// StandardQuestionTemplate, while the Yes_No code gives YesNoTemplate, so a
				// Standard element can still render as yes/no.
				if (ans.FormElementType == FormElementType.Standard)
				{
					// Standard fields
					if (ans.Code == AppConfig.GetValue<string>("FormSettings:QuestionTypes:Character"))
					{
						_logger.Debug($"Selected STANDARD template for {ans.RegVar}");
						return StandardQuestionTemplate;
					}
					else if (ans.Code == AppConfig.GetValue<string>("FormSettings:QuestionTypes:Yes_No"))
					{
						return YesNoTemplate;
					}
					else
					{
						return StandardQuestionTemplate;
					}
				}
				// For new element types
				else if (ans.FormElementType == FormElementType.Numeric)
				{
					_logger.Debug($"Selected NUMERIC template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected NUMERIC template for {ans.RegVar}");
					return NumericQuestionTemplate;
				}
				else if (ans.FormElementType == FormElementType.Date)
				{
					_logger.Debug($"Selected DATE template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected DATE template for {ans.RegVar}");
					return DateQuestionTemplate;
				}
				else if (ans.FormElementType == FormElementType.YesNo)
				{
					_logger.Debug($"Selected YESNO template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected YESNO template for {ans.RegVar}");
					return YesNoTemplate;
				}
				else if (ans.FormElementType == FormElementType.Scanner)
				{
					_logger.Debug($"Selected SCANNER template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected SCANNER template for {ans.RegVar}");
					return ScannerQuestionTemplate;
				}
				else if (ans.FormElementType == FormElementType.Time)
				{
					_logger.Debug($"Selected TIME template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected TIME template for {ans.RegVar}");
					return TimeTemplate;
				}
				else if (ans.FormElementType == FormElementType.CustomListWithMultipleSelection)
				{
					_logger.Debug($"Selected DATALIST template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected DATALIST template for {ans.RegVar}");
					return DataListTemplate;
				}
				else if (ans.FormElementType == FormElementType.CustomListWithAutocompleteAddFromDataList ||
						 ans.FormElementType == FormElementType.CustomListWithAutocompleteAddToDataList)
				{
					// Both autocomplete list variants, adding from or adding to the data list,
					// share AutoListTemplate.
					return AutoListTemplate;
				}
				else if (ans.FormElementType == FormElementType.TextArea)
				{
					return TextAreaTemplate;
				}
				else if (ans.FormElementType == FormElementType.Photo)
				{
					return PictureTemplate;
				}
				else if (ans.FormElementType == FormElementType.Camera)
				{
					_logger.Debug($"Selected CAMERA template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected CAMERA template for {ans.RegVar}");
					return CameraTemplate;
				}
				else if (ans.FormElementType == FormElementType.Gps)
				{
					_logger.Debug($"Selected GPS template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected GPS template for {ans.RegVar}");
					return GpsTemplate;
				}
				else if (ans.FormElementType == FormElementType.ThermalPrinter &&
						 (ans.CollectionRole == CollectionRoles.NotCollection || ans.CollectionRole == CollectionRoles.NotSet))
				{
					// Printer questions get their template only when the role is NotCollection or
					// NotSet. With any other role the chain falls through, the QuestionGroup test
					// fails, and the fallback Grid template is returned without the "no template
					// found" trace.
					return PrinterQuestionTemplate;
				}
				else if (ans.FormElementType == FormElementType.Help)
				{
					return HelpTemplate;
				}
				else if (ans.FormElementType == FormElementType.Label)
				{
					_logger.Debug($"Selected LABEL template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected LABEL template for {ans.RegVar}");
					return LabelTemplate;
				}
			}

			// Logic for QuestionGroup objects
			if (item is QuestionGroup qg)
			{
				// IsCollection is checked before FormElementType, so a collection group never
				// reaches the navigation or HideSection cases.
				found = true;

				// Handle group templates...
				if (qg.IsCollection)
				{
					// Collection-specific templates
					if (qg.CollectionState?.ViewType == "Row" ||
						 (qg.CollectionState?.ViewType != "Table" && AppConfig.GetValue<string>("FormSettings:CollectionSettings:DefaultCollectionLayout") == "Row"))
					{
						// An explicit ViewType of Row wins. With no ViewType, or any value other
						// than Table, the configured default decides: ViewType null with default
						// Row lands here, while ViewType Table skips to the Table test.
						return RowCollectionTemplate;
					}
					else if (qg.CollectionState?.ViewType == "Table" ||
							 AppConfig.GetValue<string>("FormSettings:CollectionSettings:DefaultCollectionLayout") == "Table")
					{
						// This is reached with ViewType Table, or with any other or missing
						// ViewType while the configured default is Table, for example ViewType
						// null and default Table.
						return TableCollectionTemplate;
					}
					else
					{
						// This is reached when neither ViewType nor the configured default names
						// Row or Table, for example both null, so Row is the last resort.
						return RowCollectionTemplate;
					}
				}

				// New collection navigation controls
				else if (qg.FormElementType == FormElementType.CollectionNavigationButtons)
				{
					return CollectionsTemplate;
				}
				else if (qg.FormElementType == FormElementType.NavigationDots)
				{
					return NavigationDotsTemplate;
				}
				else if (qg.FormElementType == FormElementType.NavigationNumbers)
				{
					return NavigationNumbersTemplate;
				}
				else if (qg.HideSection)
				{
					// HideSection is checked only after the three navigation types, so a hidden
					// group of one of those types still gets its navigation template.
					return SectionHiddenTemplate;
				}

				// Default group template
				return NavigationButtonsTemplate;
			}

			// If no valid item was found
			if (!found)
			{
				// Only items that are neither Answer nor QuestionGroup, including null, reach this
				// trace.
				System.Diagnostics.Debug.WriteLine("DEBUG: QuestionTemplateSelector: No template found for item: " + (item?.ToString() ?? "null"));
			}

			// Fallback if item type is not recognized - use empty template
			return new DataTemplate(() =>
			{
				// A new DataTemplate is built on every fallback. Its Grid has no children and a
				// height request of 2, so unmatched items take almost no room.
				var grid = new Grid
				{
					HeightRequest = 2 // Minimal height for debugging
				};
				return grid;
			});
		}

		/// <summary>
		/// Maps an element type to the same templates used for single answers, for callers placing
		/// answers inside a collection. Camera elements and the NotCollection role yield null
		/// before the switch. Any type not listed, such as the navigation types, falls to
		/// StandardQuestionTemplate.
		/// </summary>
		public DataTemplate GetCollectionTemplate(FormElementType elementType, string collectionRole)
		{
			if (elementType == FormElementType.Camera ||
				collectionRole == CollectionRoles.NotCollection)
				return null;

			// The trace after this switch goes through _logger, which only OnSelectTemplate
			// assigns, and calls ToString on result. So a selection must already have run, and the
			// chosen template property must be set.
			DataTemplate result = elementType switch
			{
				FormElementType.Standard => StandardQuestionTemplate,
				FormElementType.YesNo => YesNoTemplate,
				FormElementType.Numeric => NumericQuestionTemplate,
				FormElementType.Date => DateQuestionTemplate,
				FormElementType.Scanner => ScannerQuestionTemplate,
				FormElementType.Time => TimeTemplate,
				FormElementType.CustomListWithMultipleSelection => DataListTemplate,
				FormElementType.CustomListWithAutocompleteAddFromDataList => AutoListTemplate,
				FormElementType.CustomListWithAutocompleteAddToDataList => AutoListTemplate,
				FormElementType.TextArea => TextAreaTemplate,
				FormElementType.Photo => PictureTemplate,
				FormElementType.Camera => CameraTemplate,
				FormElementType.Gps => GpsTemplate,
				FormElementType.ThermalPrinter => PrinterQuestionTemplate,
				FormElementType.Help => HelpTemplate,
				FormElementType.Label => LabelTemplate,
				_ => StandardQuestionTemplate
			};

			// Log that a result is to be displayed
			_logger.For<QuestionTemplateSelector>().Trace(arg: result.ToString(), 
				method: nameof(GetCollectionTemplate));

			return result;
		}

		#endregion
	}

	#endregion

	#region Story Form Question Selector

	/// <summary>
	/// Template selector specifically for the StoryPage that chooses templates
	/// based on question type and response
	/// </summary>
	public class StoryQuestionTemplateSelector : DataTemplateSelector
	{
		#region Template Definitions

		// Main question templates for StoryPage
		public DataTemplate StandardQuestionTemplate { get; set; }
		public DataTemplate YesNoTemplate { get; set; }
		public DataTemplate ScannerQuestionTemplate { get; set; }
		public DataTemplate TimeTemplate { get; set; }
		public DataTemplate DateQuestionTemplate { get; set; }
		public DataTemplate NumericQuestionTemplate { get; set; }
		public DataTemplate PictureTemplate { get; set; }
		public DataTemplate CameraTemplate { get; set; }
		public DataTemplate TextAreaTemplate { get; set; }
		public DataTemplate DataListTemplate { get; set; }
		public DataTemplate AutoListTemplate { get; set; }
		public DataTemplate PrinterQuestionTemplate { get; set; }
		public DataTemplate OddballTemplate { get; set; }
		public DataTemplate RepeatingSectionTemplate { get; set; }
		public DataTemplate CollectionTemplate { get; set; }
		/// <summary>
		/// This selector has no Help or Label templates, so Answers of those types end with the
		/// fallback Grid.
		/// </summary>
		public DataTemplate GpsTemplate { get; set; }

		// Collection layout templates
		public DataTemplate RowCollectionTemplate { get; set; }
		public DataTemplate TableCollectionTemplate { get; set; }

		#endregion

		#region Constructor

		/// <summary>
		/// As with the main selector, nothing is set up here. The logger is fetched as a local in
		/// each selection.
		/// </summary>
		public StoryQuestionTemplateSelector()
		{
		}

		#endregion

		#region Template Selection Logic

		/// <summary>
		/// Only Answer items are handled, in three ordered stages. Explicit collection roles get a
		/// template at once. Collection members beyond their element or visible-instance limits get
		/// null. Everything else goes through the same type chain as QuestionTemplateSelector,
		/// except that printer questions are allowed in any role.
		/// </summary>
		protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
		{
			bool found = false;

			// Get the logger
			ILoggerService _logger = FileLogger.Instance;

			if (item is Answer ans)
			{
				found = true;

				// Enhanced logging to help debug template selection
				_logger.Debug($"StoryQuestionTemplateSelector: Selecting template for {ans.RegVar}");
				System.Diagnostics.Debug.WriteLine($"DEBUG: StoryQuestionTemplateSelector: Selecting template for {ans.RegVar}");

				// Enhanced logging of question type and element type
				_logger.Debug($"Selecting template for {ans.RegVar} with FormElementType={ans.FormElementType}, CollectionRole={ans.CollectionRole}");
				// Answers with role ExplicitVisible or ExplicitHidden are matched in the switch
				// below before the collection-member limits, so those limits never apply to them.
				// A type not listed in the switch, such as Help or Label, drops through to the
				// chain further down.
				System.Diagnostics.Debug.WriteLine($"DEBUG: Selecting template for {ans.RegVar} with FormElementType={ans.FormElementType}, CollectionRole={ans.CollectionRole}");

				// Check CollectionRole first - if ExplicitVisible or ExplicitHidden, show it
				if (ans.CollectionRole == CollectionRoles.ExplicitVisible || ans.CollectionRole == CollectionRoles.ExplicitHidden)
				{
					// For explicit collection roles, force visibility
					System.Diagnostics.Debug.WriteLine($"DEBUG: StoryQuestionTemplateSelector: {ans.RegVar} has explicit collection role {ans.CollectionRole}, forcing visible");

					// Select appropriate template based on element type
					switch (ans.FormElementType)
					{
						// On this path every Standard element gets StandardQuestionTemplate, even
						// one whose Code is the Yes_No code, which the chain below would send to
						// YesNoTemplate.
						case FormElementType.Standard:
							if (ans.Code == AppConfig.GetValue<string>("FormSettings:QuestionTypes:Character"))
								return StandardQuestionTemplate;
							return StandardQuestionTemplate;

						case FormElementType.YesNo:
							return YesNoTemplate;

						case FormElementType.Time:
							System.Diagnostics.Debug.WriteLine($"DEBUG: Selected TIME template for {ans.RegVar}");
							return TimeTemplate;

						case FormElementType.Numeric:
							return NumericQuestionTemplate;

						case FormElementType.Date:
							return DateQuestionTemplate;

						case FormElementType.Scanner:
							return ScannerQuestionTemplate;

						case FormElementType.CustomListWithMultipleSelection:
							return DataListTemplate;

						case FormElementType.CustomListWithAutocompleteAddFromDataList:
						case FormElementType.CustomListWithAutocompleteAddToDataList:
							return AutoListTemplate;

						case FormElementType.TextArea:
							return TextAreaTemplate;

						case FormElementType.Photo:
							return PictureTemplate;

						case FormElementType.Camera:
							return CameraTemplate;

						case FormElementType.Gps:
							System.Diagnostics.Debug.WriteLine($"DEBUG: Selected GPS template for {ans.RegVar}");
							return GpsTemplate;

						// Printer questions with an explicit role are not restricted here the way
						// the main selector restricts them.
						case FormElementType.ThermalPrinter:
							return PrinterQuestionTemplate;
					}
				}

				// First check if this is part of a collection that should be hidden
				if (ans.CollectionRole == CollectionRoles.CollectionMember)
				{
					// STRICT enforcement of element count limits
					if (ans.CollectionInstance > 0 &&
						ans.CollectionInstance < 999 && // Only apply limit check for regular collection members
						ans.ElementCount.HasValue &&
						ans.CollectionInstance > ans.ElementCount.Value)
					{
						// This applies to instances 1 to 998 when ElementCount has a value. With
						// ElementCount 3, instances 1 to 3 pass and instance 4 returns null.
						// Instance 0, or 999 and above, skips this test.
						_logger.Debug($"Excluding {ans.RegVar} from StoryPage - exceeds current element count ({ans.CollectionInstance} > {ans.ElementCount.Value})");
						return null; // Return null to exclude this item completely
					}

					// STRICT enforcement of VisibleInstances limit
					if (ans.ElementCount.HasValue &&
						ans.VisibleInstances.HasValue &&
						ans.VisibleInstances.Value > 0 &&
						ans.CollectionInstance > ans.VisibleInstances.Value)
					{
						// This second cap has no 999 bound and applies only when ElementCount also
						// has a value. With ElementCount 10 and VisibleInstances 2, instance 3
						// returns null, and so does instance 999. A VisibleInstances of 0 or less
						// turns the cap off.
						_logger.Debug($"Excluding {ans.RegVar} from StoryPage - exceeds visible instances limit ({ans.CollectionInstance} > {ans.VisibleInstances.Value})");
						return null; // Return null to exclude this item completely
					}
				}

				// Collection members within both limits, and Answers with every other role, go
				// through the same element-type chain as the main selector, including the Code
				// split for Standard elements.
				if (ans.FormElementType == FormElementType.Standard)
				{
					// Standard Fields
					if (ans.Code == AppConfig.GetValue<string>("FormSettings:QuestionTypes:Character"))
						return StandardQuestionTemplate;
					else if (ans.Code == AppConfig.GetValue<string>("FormSettings:QuestionTypes:Yes_No"))
						return YesNoTemplate;
					else
						return StandardQuestionTemplate;
				}
				// Enhanced logging for specific question types
				else if (ans.FormElementType == FormElementType.Numeric)
				{
					_logger.Debug($"Selected NUMERIC template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected NUMERIC template for {ans.RegVar}");
					return NumericQuestionTemplate;
				}
				// For new element types
				else if (ans.FormElementType == FormElementType.Date)
				{
					_logger.Debug($"Selected DATE template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected DATE template for {ans.RegVar}");
					return DateQuestionTemplate;
				}
				else if (ans.FormElementType == FormElementType.YesNo)
				{
					_logger.Debug($"Selected YESNO template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected YESNO template for {ans.RegVar}");
					return YesNoTemplate;
				}
				else if (ans.FormElementType == FormElementType.Scanner)
				{
					_logger.Debug($"Selected SCANNER template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected SCANNER template for {ans.RegVar}");
					return ScannerQuestionTemplate;
				}
				else if (ans.FormElementType == FormElementType.Time)
				{
					_logger.Debug($"Selected TIME template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected TIME template for {ans.RegVar}");
					return TimeTemplate;
				}
				else if (ans.FormElementType == FormElementType.CustomListWithMultipleSelection)
				{
					_logger.Debug($"Selected DATALIST template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected DATALIST template for {ans.RegVar}");
					return DataListTemplate;
				}
				else if (ans.FormElementType == FormElementType.CustomListWithAutocompleteAddFromDataList ||
						 ans.FormElementType == FormElementType.CustomListWithAutocompleteAddToDataList)
				{
					return AutoListTemplate;
				}
				else if (ans.FormElementType == FormElementType.TextArea)
				{
					_logger.Debug($"Selected TEXTAREA template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected TEXTAREA template for {ans.RegVar}");
					return TextAreaTemplate;
				}
				else if (ans.FormElementType == FormElementType.Photo)
				{
					_logger.Debug($"Selected PHOTO template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected PHOTO template for {ans.RegVar}");
					return PictureTemplate;
				}
				else if (ans.FormElementType == FormElementType.Camera)
				{
					_logger.Debug($"Selected CAMERA template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected CAMERA template for {ans.RegVar}");
					return CameraTemplate;
				}
				else if (ans.FormElementType == FormElementType.Gps)
				{
					_logger.Debug($"Selected GPS template for {ans.RegVar}");
					System.Diagnostics.Debug.WriteLine($"DEBUG: Selected GPS template for {ans.RegVar}");
					return GpsTemplate;
				}
				else if (ans.FormElementType == FormElementType.ThermalPrinter)
				{
					// Unlike the main selector, no role is checked here, so a collection member
					// within its limits still gets PrinterQuestionTemplate.
					return PrinterQuestionTemplate;
				}
			}

			// found is true for every Answer, so this trace fires only for other items, including
			// any QuestionGroup, which this selector does not handle.
			if (!found)
			{
				System.Diagnostics.Debug.WriteLine("DEBUG: StoryQuestionTemplateSelector: No template found for item: " + (item?.ToString() ?? "null"));
			}

			// Fallback if item type is not recognized - use a debug template
			return new DataTemplate(() =>
			{
				// As in the main selector, a new, empty Grid template with a height request of 2
				// is built for every unmatched item, including Answers whose type has no branch
				// here.
				var grid = new Grid
				{
					HeightRequest = 2 // Minimal height for debugging
				};
				return grid;
			});
		}
		#endregion
	}
	#endregion
}
