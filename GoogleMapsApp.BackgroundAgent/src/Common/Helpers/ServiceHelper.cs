using System;

namespace GoogleMapsApp.Common.Helpers
{
    public static class ServiceHelper
    {
        /// <summary>
        /// The maps app's installation, sent with each request to the Latitude service.
        /// </summary>
        public static Guid? ApplicationInstance { get; set; }
    }
}
