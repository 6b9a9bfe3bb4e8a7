/*
 * Fills hotel response objects from a static hotel DataSet and from request city data, derives a
 * star rating from a category string, and joins room descriptions into one string. Search results
 * take their id, name, address and rating from the first row whose supplier column equals the
 * hotel code. Each new rating is added to the response's rating filter.
 */
using System.Collections.Generic;
using System.Data;

namespace HotelBookingEngine
{
    public static class HotelProperty
    {
        public static void GetCommonHotelInfo(DataSet dsHotelData, string supplierColumn, ref HotelSearchRS response, ref HotelStay h)
        {
            if (dsHotelData == null || string.IsNullOrEmpty(h.BasicPropertyInfo.HotelCode))
                return;
            // The column name picks which supplier's code column to compare against. Only the
            // first matching row is used.
            DataRow[] rows = dsHotelData.Tables[0].Select(supplierColumn + " = '" + h.BasicPropertyInfo.HotelCode + "'");
            if (rows.Length == 0)
                return;
            h.BasicPropertyInfo.GTHotelId = rows[0]["GTHotelId"].ToString();
            h.BasicPropertyInfo.HotelName = rows[0]["HotelName"].ToString();
            h.BasicPropertyInfo.Address = new AddressType();
            h.BasicPropertyInfo.Address.AddressLines = new string[] { rows[0]["Address"].ToString() };
            h.BasicPropertyInfo.Address.CityName = rows[0]["CityName"].ToString();
            h.BasicPropertyInfo.StarRating = rows[0]["StarRating"].ToString();
            // Appends ratings comma-separated and skips any already found as a substring. Adding
            // 4, 3, 4 to a null filter yields "4,3".
            if (response.Filter.HotelRating == null || !response.Filter.HotelRating.Contains(h.BasicPropertyInfo.StarRating))
                response.Filter.HotelRating += (!string.IsNullOrEmpty(response.Filter.HotelRating) ? "," : "") + h.BasicPropertyInfo.StarRating;
        }

        public static void GetHotelData(ref HotelRoomRS roomRS, DataSet dsHotelData, ref BasicAmenity amenity, ref string description)
        {
            // Expects at least one row in the first table and reads only row 0.
            DataRow row = dsHotelData.Tables[0].Rows[0];
            roomRS.HotelName = row["HotelName"].ToString();
            roomRS.StarRating = row["StarRating"].ToString();
            roomRS.CityName = row["CityName"].ToString();
            amenity.Amenities = row["Amenities"].ToString();
            description = row["Description"].ToString();
        }

        public static void GetCityInfo(ref HotelRoomRS roomRS, HotelCity city)
        {
            // Request city data fills only fields still empty, so values already read from static
            // hotel data are kept.
            if (string.IsNullOrEmpty(roomRS.CityName))
                roomRS.CityName = city.CityName;
            if (string.IsNullOrEmpty(roomRS.CountryName))
                roomRS.CountryName = city.CountryName;
        }

        public static string GetStarRating(string category)
        {
            // Checks only the first character: "4" and "4 stars" pass through unchanged, "Hostel"
            // becomes "0", and an empty string throws.
            return char.IsDigit(category, 0) ? category : "0";
        }
    }

    public static class HotelRoomsInfo
    {
        public static string GetHotelRoomInfo(List<string> rooms)
        {
            // An empty list gives an empty string.
            return string.Join(", ", rooms);
        }
    }
}
