/*
 * Fills a DataSet with the rows that match a country code or GTHotelId filter. On every call it
 * reads the hotel XML file named by the HotelDataFile app setting, relative to the application
 * folder. The result has the same schema as the file.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;

namespace HotelBookingEngine
{
    public class HotelStaticData
    {
        public string CountryCode { get; set; }
        public string GTHotelId { get; set; }

        public DataSet GetHotelDetail()
        {
            return GetHotels("CountryCode = '" + CountryCode + "'");
        }

        public DataSet GetHotelDetailByGTHotelId()
        {
            DataSet hotel = GetHotels("GTHotelId = '" + GTHotelId + "'");
            // A lookup with no matching row returns null, not an empty set.
            return hotel.Tables[0].Rows.Count > 0 ? hotel : null;
        }

        private DataSet GetHotels(string filter)
        {
            DataSet data = new DataSet();
            data.ReadXml(Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["HotelDataFile"]));
            // Clone copies the schema without the rows, so ImportRow can add only the filtered
            // rows.
            DataSet hotels = data.Clone();
            foreach (DataRow row in data.Tables[0].Select(filter))
                hotels.Tables[0].ImportRow(row);
            return hotels;
        }
    }
}
