using System.Text.Json.Serialization;

namespace EvnoNex.Models
{
    /// <summary>
    /// A location answer: the (averaged) position and the points it was computed from.
    /// </summary>
    public class Coordinates
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }

        public List<CoordinatePoint>? Points { get; set; }

        [JsonIgnore]
        public int PointCount => Points?.Count ?? 0;
    }
}
