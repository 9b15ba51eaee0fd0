/*
 * Turns a position and a friend list into toasts, one for each friend within 500 meters of the
 * position, and returns the number of toasts shown.
 */
using System.Device.Location;
using GoogleMapsApp.Logic.gLatitudeServices.Entities;
using Microsoft.Phone.Shell;

namespace GoogleMapsApp.Common.Logic
{
    public static class LatitudeNearbyAlert
    {
        private const int MaxDistanceToAlert = 500;

        /// <summary>
        /// Shows a toast for each friend within MaxDistanceToAlert meters and returns how many there were.
        /// </summary>
        public static int CheckNearbyFriends(GeoCoordinate location, FriendInfo[] friends)
        {
            int detected = 0;
            foreach (FriendInfo friend in friends)
            {
                double distance = location.GetDistanceTo(friend.Location);
                // The bound is inclusive, so a friend exactly 500 meters away still gets a toast;
                // the distance is rounded to whole meters only in the text.
                if (distance <= MaxDistanceToAlert)
                {
                    new ShellToast { Title = friend.Name, Content = string.Format("is {0:0} meters away", distance) }.Show();
                    detected++;
                }
            }
            return detected;
        }
    }
}
