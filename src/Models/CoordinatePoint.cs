namespace EvnoNex.Models
{
    /// <summary>
    /// One measured position of a location answer.
    /// </summary>
    public class CoordinatePoint
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }
    }
}
