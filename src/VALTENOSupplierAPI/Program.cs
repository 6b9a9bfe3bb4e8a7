/*
 * Command-line entry point. It reads one XML request file, routes it by the first argument to
 * SerhsTourism through IHotel, and prints either the supplier's string reply or the serialized
 * search response to standard output. Bad arguments and unknown commands print the usage line to
 * standard error and exit with 1. Every handled command exits with 0.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Core;
using HotelBookingEngine;
using HotelSources;

namespace VALTENOSupplierAPI
{
    public class Program
    {
        private const string Usage = "usage: VALTENOSupplierAPI search|price|checkrates|book|cancel <request.xml> [GTHotelId|HotelCode]";

        public static int Main(string[] args)
        {
            // Checks the argument count and that the file exists before any work starts. The price
            // command also needs a hotel id as a third argument, as in "price rq.xml H1".
            if (args.Length < 2 || !File.Exists(args[1]) || (args[0] == "price" && args.Length < 3))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            // A missing or empty SerhsTourismURL setting keeps whatever URL SerhsTourism already
            // holds.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["SerhsTourismURL"]))
                SerhsTourism.HotelActionURL = ConfigurationManager.AppSettings["SerhsTourismURL"];
            IHotel hotel = new SerhsTourism();
            string request = File.ReadAllText(args[1]);
            switch (args[0])
            {
                case "search":
                    // Search fills the response by reference and appends to its list and rating
                    // filter, so both must exist first.
                    HotelSearchRS response = new HotelSearchRS();
                    response.HotelStays = new List<HotelStay>();
                    response.Filter = new Filter();
                    hotel.Search(Common.Deserialize<HotelSearchRQ>(request), ref response);
                    Console.WriteLine(Common.Serialize(response));
                    break;
                case "price":
                    Console.WriteLine(hotel.Price(Common.Deserialize<HotelSearchRQ>(request), args[2]));
                    break;
                case "checkrates":
                    Console.WriteLine(hotel.CheckRates(Common.Deserialize<CheckRatesRQ>(request)));
                    break;
                case "book":
                    Console.WriteLine(hotel.Book(Common.Deserialize<HotelBookRQ>(request)));
                    break;
                case "cancel":
                    Console.WriteLine(hotel.CancelBookingRQRS(Common.Deserialize<HotelCancelRQRS>(request)));
                    break;
                // An unknown command is caught only here, after the file has already been read.
                default:
                    Console.Error.WriteLine(Usage);
                    return 1;
            }
            return 0;
        }
    }
}
