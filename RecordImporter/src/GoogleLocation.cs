/*
 * Converts a Google user location into a LocationBase, taking the country from the organization
 * and the remaining fields from the Google location.
 */
using System;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Admin.Directory.directory_v1;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using MqCenCore;
using MqUtilsNET;


namespace RecordImporter
{
    class GoogleLocation
    {
        public static MqUtilsNET.LocationBase ConvertTo(Google.Apis.Admin.Directory.directory_v1.Data.UserLocation glocation, OrganizationAccount Organization)
        {
            MqUtilsNET.LocationBase loc = new MqUtilsNET.LocationBase();
            loc.Country = Organization.ResolveCountry();

            //For a user
            loc.City = glocation.Area;
            // An Area of "desk", in any letter case, is cleared to an empty city rather than kept
            // as a city name.
            if (loc.City != null && loc.City.ToLower() == "desk")
                loc.City = "";
            loc.Building_School = glocation.BuildingId;
            loc.Floor = glocation.FloorName;
            loc.Room = glocation.FloorSection;
            loc.RoomSubLocation = glocation.DeskCode;
            return loc;
        }
    }
}
