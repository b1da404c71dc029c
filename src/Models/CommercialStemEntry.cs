namespace EvnoNex.Models
{
    /// <summary>
    /// One stem of a commercial_stem answer.
    /// </summary>
    public class CommercialStemEntry
    {
        public string? Species { get; set; }

        /// <summary>Diameter at breast height (DHP).</summary>
        public int? Diameter { get; set; }

        public int? Age { get; set; }

        public int? Hauteur { get; set; }

        public string? Type { get; set; }

        public string? Quality { get; set; }

        /// <summary>"M", "S", "C" or "R".</summary>
        public string? Mscr { get; set; }

        /// <summary>Defect id from the IPS database.</summary>
        public string? Defaut { get; set; }

        public int? Sciage { get; set; }

        public int? Deroulage { get; set; }

        public int? Vigueur { get; set; }

        public string? Note { get; set; }

        public bool Mortele { get; set; }

        public bool Coupe { get; set; }

        public bool Sentier { get; set; }

        public bool Blessure { get; set; }

        public bool Renverse { get; set; }

        public bool Cible { get; set; }

        public bool Chicot { get; set; }

        public bool Entaille { get; set; }

        public int NbEntaille { get; set; }
    }
}
