/*
 * Takes the finished Form from the navigation query and keeps its answerable questions, in order,
 * for the recap list. A query without "Form" leaves both properties unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvnoNex.Models;

namespace EvnoNex.ViewModels;

/// <summary>Recap of a form's answers (the "Form" of the route's query).</summary>
public partial class SummaryViewModel : ObservableObject, IQueryAttributable
{
    [ObservableProperty] private Form? _form;
    [ObservableProperty] private List<QuestionModel> _questions = new();

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (!query.TryGetValue("Form", out var form))
            return;
        Form = (Form)form;
        Questions = Form.Questions.Where(q => q.IsAnswerable()).ToList();
    }
}
