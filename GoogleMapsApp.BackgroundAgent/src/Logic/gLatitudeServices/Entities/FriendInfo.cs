/*
 * Holds one friend's name and position from the Latitude answer.
 */
using System.Device.Location;

namespace GoogleMapsApp.Logic.gLatitudeServices.Entities
{
    public class FriendInfo
    {
        public string Name { get; set; }
        public GeoCoordinate Location { get; set; }
    }
}
