// Stand-in for System.Device.Location of Windows Phone 7.1: a watcher on a phone without a
// location fix (Start and Stop do nothing else).
namespace System.Device.Location
{
    public class GeoCoordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class GeoPosition<T>
    {
        public T Location { get; set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoCoordinateWatcher
    {
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
