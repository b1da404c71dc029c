/*
 * The device's template store: listing, lookup by name, import from a stream or from the portal's
 * list, and removal of what the portal drops.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EvnoNex.Models;
using EvnoNex.Services.Interfaces;

namespace EvnoNex.Repositories.Interfaces
{
    /// <summary>Stores the empty form templates on the device.</summary>
    public interface IFormTemplateRepository
    {
        IEnumerable<Form> GetFormTemplates();
        Form? GetFormTemplate(string name);
        Task<string?> AddFormTemplateAsync(Stream stream, string fileName);
        /// <summary>
        /// The shown implementation reads the template files here, so call it before
        /// RemoveNotActiveForms.
        /// </summary>
        void DeleteQuestionImagesForRemovedForms(List<Form>? forms, IQuestionImageService questionImageService);
        int RemoveNotActiveForms(List<Form>? forms);
        Task<int> ImportForms(List<Form> forms);
    }
}
