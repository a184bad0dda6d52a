namespace MqUtilsNET
{
    /// <summary>A location by the names of its levels, from the country down to a spot in a room.</summary>
    public class LocationBase
    {
        public string Country { get; set; }
        public string City { get; set; }
        public string Building_School { get; set; }
        public string Floor { get; set; }
        public string Room { get; set; }
        public string RoomSubLocation { get; set; }
    }
}
