/*
 * Builds survey question views on demand and keeps each one in a list slot at the question's
 * position, so revisiting a question reuses its view. InitializeCache must run first to create the
 * empty slots. GetOrCreateQuestionView fills a slot once, and falls back to an InvalidQuestion
 * view if the factory throws InvalidOperationException.
 */
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;
using EvnoNex.ViewModels;
using EvnoNex.Views.Questions;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvnoNex.Services
{
    public class QuestionViewService : IQuestionViewService
    {
        private readonly IQuestionFactory _questionFactory;
        private readonly IQuestionResultService _questionResultService;
        private List<ContentView?> _questionViewCache = new List<ContentView?>();

        public QuestionViewService(IQuestionFactory questionFactory, IQuestionResultService questionResultService)
        {
            _questionFactory = questionFactory;
            _questionResultService = questionResultService;
        }

        public ContentView GetOrCreateQuestionView(int questionIndex, QuestionModel question, object viewModel)
        {
            // An index outside the sized cache throws instead of growing it. For example, after
            // InitializeCache(5), index 5 throws.
            if (questionIndex < 0 || questionIndex >= _questionViewCache.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(questionIndex));
            }

            if (_questionViewCache[questionIndex] == null)
            {
                try
                {
                    // Preprocessing runs only while the slot is empty, so it happens once per
                    // index per cache.
                    _questionResultService.PreprocessQuestion(question);

                    var questionType = question.Type ?? "invalid";
                    // A null Type reaches the factory as "invalid". A viewModel that is not a
                    // SurveyViewModel throws ArgumentException, which the catch below does not
                    // handle.
                    _questionViewCache[questionIndex] = _questionFactory.CreateQuestionView(
                        questionType,
                        viewModel as SurveyViewModel ?? throw new ArgumentException("Invalid ViewModel type"),
                        question);
                }
                catch (InvalidOperationException ex)
                {
                    Console.WriteLine($"Error loading question at index {questionIndex}: {ex.Message}");
                    _questionViewCache[questionIndex] = new InvalidQuestion(viewModel as SurveyViewModel ?? throw new ArgumentException("Invalid ViewModel type"));
                }
            }

            return _questionViewCache[questionIndex]!;
        }

        public void InitializeCache(int questionCount)
        {
            // Replaces the list with questionCount null slots and drops any views built before.
            // After ClearCache, every index is out of range until this method runs again.
            _questionViewCache = new ContentView?[questionCount].ToList();
        }

        public void ClearCache()
        {
            _questionViewCache.Clear();
        }

        public ContentView? GetCachedQuestionView(int questionIndex)
        {
            if (questionIndex < 0 || questionIndex >= _questionViewCache.Count)
                return null;

            return _questionViewCache[questionIndex];
        }
    }
}
