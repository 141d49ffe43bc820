namespace fenravio.Common.Utilities
{
    /// <summary>
    /// A map position in degrees.
    /// </summary>
    public class PinPoint
    {
        public double lat { get; }
        public double lng { get; }

        public PinPoint(double lat, double lng)
        {
            this.lat = lat;
            this.lng = lng;
        }
    }
}
