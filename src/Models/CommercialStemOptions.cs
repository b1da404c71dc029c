namespace EvnoNex.Models
{
    /// <summary>
    /// Choice lists of a commercial_stem question (extension key "options").
    /// </summary>
    public class CommercialStemOptions
    {
        public List<string>? Species { get; set; }

        public List<string>? Type { get; set; }

        public List<string>? Quality { get; set; }
    }
}
