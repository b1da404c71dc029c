/*
 * Holds fixed limits for stem entry and builds, once when the type initializes, the read-only
 * lists that pickers offer, each derived from the matching bound and step constants.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvnoNex.Resources.Constant
{
    public static class CommercialStemConst
    {
        // Limits
        public const int MAX_STEMS = 10;
        public const int BUTTON_BATCH_SIZE = 10;
        public const double FIELD_HEIGHT = 55;
        public const double FIELD_FONT_SIZE = 10;
        public const int MIN_DHP = 10;
        public const int MAX_DHP = 150;
        /// <summary>
        /// DhpValues holds (150 − 10) / 2 + 1 = 71 entries, 10 through 150; a step that does not
        /// divide the range evenly would leave out the upper bound.
        /// </summary>
        public const int DHP_STEP = 2;
        public const int MIN_PERCENTAGE = 0;
        public const int MAX_PERCENTAGE = 100;
        public const int PERCENTAGE_STEP = 10;
        public const int MIN_VIGUEUR = 1;
        public const int MAX_VIGUEUR = 6;

        // Precomputed picker value lists
        public static readonly IReadOnlyList<int> DhpValues =
            Enumerable.Range(0, (MAX_DHP - MIN_DHP) / DHP_STEP + 1)
                .Select(i => MIN_DHP + i * DHP_STEP).ToList().AsReadOnly();

        public static readonly IReadOnlyList<int> VigueurValues =
            Enumerable.Range(MIN_VIGUEUR, MAX_VIGUEUR - MIN_VIGUEUR + 1).ToList().AsReadOnly();

        /// <summary>
        /// Starts at zero, not MIN_PERCENTAGE: 100 / 10 + 1 = 11 entries, 0 to 100.
        /// </summary>
        public static readonly IReadOnlyList<int> PercentageValues =
            Enumerable.Range(0, (MAX_PERCENTAGE / PERCENTAGE_STEP) + 1)
                .Select(i => i * PERCENTAGE_STEP).ToList().AsReadOnly();

        public static readonly IReadOnlyList<string> MscrValues =
            new List<string> { "M", "S", "C", "R" }.AsReadOnly();
    }
}
