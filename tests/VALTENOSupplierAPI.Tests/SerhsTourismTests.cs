using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Core;
using HotelBookingEngine;
using Xunit;

namespace VALTENOSupplierAPI.Tests
{
    public class SerhsServerFixture : IDisposable
    {
        private static readonly string _testFolder = Path.Combine("tests", "VALTENOSupplierAPI.Tests");
        /// <summary>
        /// Cuts the build output path at the test project folder, e.g.
        /// /repo/tests/VALTENOSupplierAPI.Tests/bin/Debug/net8.0/ gives /repo/; if the folder isn't
        /// in the path, IndexOf gives -1 and Substring throws.
        /// </summary>
        public static readonly string Root = AppContext.BaseDirectory.Substring(0, AppContext.BaseDirectory.IndexOf(_testFolder));
        /// <summary>
        /// Swaps the test project folder for src/VALTENOSupplierAPI in the same output path, so the
        /// program must be built with the same configuration and framework subfolders.
        /// </summary>
        public static readonly string ProgramDll = Path.Combine(AppContext.BaseDirectory.Replace(_testFolder, Path.Combine("src", "VALTENOSupplierAPI")), "VALTENOSupplierAPI.dll");
        private readonly Process _server;

        public SerhsServerFixture()
        {
            string url = XElement.Load(ProgramDll + ".config").Descendants("add").Single(a => (string)a.Attribute("key") == "SerhsTourismURL").Attribute("value").Value;
            _server = Start(Root, Path.Combine(AppContext.BaseDirectory.Replace(_testFolder, Path.Combine("stubs", "SerhsServer")), "SerhsServer.dll"), new Uri(url).Port.ToString());
            _server.StandardOutput.ReadLine();
        }

        public static Process Start(string folder, params string[] args)
        {
            // Output is redirected so callers can read it; arguments go through ArgumentList one
            // by one, so values with spaces stay single arguments.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            return Process.Start(start);
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }

    public class SerhsTourismTests : IClassFixture<SerhsServerFixture>
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test writes its files and logs to a fresh
        /// folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("serhs").FullName;
        private static readonly string _search = Example("search");
        /// <summary>
        /// Turns the single city value 1001 of the search example into the list 1001,1002.
        /// </summary>
        private static readonly string _twoCities = _search.Replace(">1001<", ">1001,1002<");

        private static string Example(string name)
        {
            return File.ReadAllText(Path.Combine(SerhsServerFixture.Root, "examples", name + ".xml"));
        }

        private string Run(string command, string request, params string[] hotelId)
        {
            // The request file name is relative, which works because the program starts with this
            // folder as its working directory.
            File.WriteAllText(Path.Combine(_folder, command + ".xml"), request);
            using (Process process = SerhsServerFixture.Start(_folder, new[] { SerhsServerFixture.ProgramDll, command, command + ".xml" }.Concat(hotelId).ToArray()))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private HotelSearchRS Search(string request)
        {
            return Common.Deserialize<HotelSearchRS>(Run("search", request));
        }

        private static string[] Codes(HotelSearchRS response)
        {
            return response.HotelStays.Select(h => h.BasicPropertyInfo.HotelCode).OrderBy(c => c).ToArray();
        }

        private HotelRoomRS Price(string request, string hotelId)
        {
            return Common.Deserialize<HotelRoomRS>(Run("price", request, hotelId));
        }

        private CheckRatesRS CheckRates(string roomTypeCode)
        {
            // The Garcia to O'Brien swap puts an apostrophe into the guest name of the request.
            return Common.Deserialize<CheckRatesRS>(Run("checkrates", Example("checkrates").Replace("PASTE-ROOMTYPECODE-FROM-PRICE", roomTypeCode).Replace("Garcia", "O'Brien")));
        }

        private string RoomTypeCode(int room)
        {
            Run("search", _search);
            // The hotel id is a GT code and a supplier code joined by a bar; room picks the index
            // in the priced list.
            return Price(_search, "GT100|H100").RoomTypes[room].RoomTypeCode;
        }

        private HotelBookRS Book(int room)
        {
            string roomTypeCode = RoomTypeCode(room);
            // Booking goes ahead only after checkrates on the same code has succeeded.
            Assert.Equal("Success", CheckRates(roomTypeCode).Status);
            return Common.Deserialize<HotelBookRS>(Run("book", Example("book").Replace("PASTE-ROOMTYPECODE-FROM-PRICE", roomTypeCode).Replace("Garcia", "O'Brien")));
        }

        private string Log()
        {
            // The program is expected to write Audit.log under xml in its working folder.
            return File.ReadAllText(Path.Combine(_folder, "xml", "Audit.log"));
        }

        [Fact]
        public void Search_OneCity_GivesItsHotelsWithConvertedAmountsRatingsAndMeals()
        {
            HotelSearchRS response = Search(_search);

            Assert.Equal(new[] { "H100", "H101" }, Codes(response));
            Assert.Equal(new[] { 352.00m, 2860.00m }, response.HotelStays.Select(h => h.TotalAmount));
            Assert.Equal("4,5", response.Filter.HotelRating);
            Assert.Equal("RO,BB,HB", response.Filter.Meals);
            Assert.Equal("GT100", response.HotelStays[0].BasicPropertyInfo.GTHotelId);
            Assert.Equal("Free CXL until 25/05/2030", response.HotelStays[0].BasicPropertyInfo.CnxPolicy);
            // The city value a1 must give the same two hotels as 1001.
            Assert.Equal(new[] { "H100", "H101" }, Codes(Search(_search.Replace(">1001<", ">a1<"))));
            // Adding a SerhsTourismHC element with H100 must limit the search to that hotel.
            Assert.Equal(new[] { "H100" }, Codes(Search(_search.Replace("</SerhsTourismCode>", "</SerhsTourismCode><SerhsTourismHC>H100</SerhsTourismHC>"))));
        }

        [Fact]
        public void Search_TwoCities_GivesTheHotelsOfBoth()
        {
            HotelSearchRS response = Search(_twoCities);

            Assert.Equal(new[] { "H100", "H101", "H200" }, Codes(response));
            Assert.Equal(new[] { "BB", "FB", "HB", "RO" }, response.Filter.Meals.Split(',').OrderBy(m => m));
        }

        [Fact]
        public void Search_WithMealType_KeepsOnlyTheHotelsOfThatMealFromTheSavedResults()
        {
            Search(_twoCities);

            HotelSearchRS response = Search(_twoCities.Replace("</Request>", "<MealType>BB</MealType></Request>"));

            Assert.Equal(new[] { "H100" }, Codes(response));
            Assert.Equal(420.20m, response.HotelStays[0].TotalAmount);
            Assert.Equal("BB", response.Filter.Meals);
        }

        [Fact]
        public void Price_GivesTheHotelsRooms_AlsoForTheSecondCityOfATwoCitySearch()
        {
            HotelRoomRS rooms = Price(_search, "GT100|H100");

            Assert.Equal("Hotel Rambla Mar", rooms.HotelName);
            Assert.Equal(new[] { "RO", "BB" }, rooms.RoomTypes.Select(r => r.FilterMealType));
            Assert.Equal(new[] { 352.00m, 420.20m }, rooms.RoomTypes.Select(r => r.TotalPrice));
            // Each room carries exactly one cancel penalty, whose amount is checked against the
            // total price.
            Assert.Equal(new[] { 176.00m, 420.20m }, rooms.RoomTypes.Select(r => r.CancelPolicies.CancelPenalties.Single().AmountPercent.Amount));
            Assert.Equal("Free CXL until 25/05/2030", rooms.RoomTypes[0].CnxPolicy);
            Assert.StartsWith("DBL|SA|T", rooms.RoomTypes[0].RoomTypeCode);
            Assert.Contains("|H100|1|", rooms.RoomTypes[0].RoomTypeCode);

            // The GT part of the hotel id is left empty here; the supplier code alone must find
            // the hotel.
            HotelRoomRS suites = Price(_search, "|H101");

            Assert.Equal("08015", suites.PostCode);
            Assert.Equal(new[] { 1540.00m, 3080.00m }, suites.RoomTypes[1].CancelPolicies.CancelPenalties.Select(p => p.AmountPercent.Amount));
            Assert.Equal(3300.00m, suites.RoomTypes[2].CancelPolicies.CancelPenalties.Single().AmountPercent.Amount);

            // A search for both cities comes first, so pricing a hotel of the second city can use
            // its results.
            Search(_twoCities);
            HotelRoomRS madrid = Price(_twoCities, "GT200|H200");

            Assert.Equal(new[] { 308.00m, 528.00m }, madrid.RoomTypes.Select(r => r.TotalPrice));
            Assert.Equal(528.00m, madrid.RoomTypes[1].CancelPolicies.CancelPenalties.Single().AmountPercent.Amount);
        }

        [Fact]
        public void CheckRates_PreBooksAPricedRoom()
        {
            CheckRatesRS response = CheckRates(RoomTypeCode(0));

            Assert.Equal("Success", response.Status);
            Assert.Equal("352.00", response.TotalAmount);
            Assert.Equal(176.00m, response.CancelPolicies.CancelPenalties.Single().AmountPercent.Amount);
            // Every room of H101 after the first must also prebook successfully.
            Assert.All(Price(_search, "|H101").RoomTypes.Skip(1), r => Assert.Equal("Success", CheckRates(r.RoomTypeCode).Status));
        }

        [Fact]
        public void Book_ConfirmsThePreBooking()
        {
            HotelBookRS response = Book(1);

            Assert.Equal("Success", response.Status);
            Assert.StartsWith("BK", response.SupplierRef);
            CancelPenaltyType penalty = response.CancelPolicies.CancelPenalties.Single();
            Assert.Equal(AmountPercentTypeBasisType.FixedValue, penalty.AmountPercent.BasisType);
            Assert.Equal(110.00m, penalty.AmountPercent.Amount);
            // The penalty period runs from June 1 to June 8, 2030.
            Assert.Equal(new DateTime(2030, 6, 1), penalty.Start);
            Assert.Equal(new DateTime(2030, 6, 8), penalty.End);
            Assert.Contains("City tax<br/>Resort fee per room<br/><b>Offer:</b>Early booking 10%", response.ImportantInfo);
        }

        [Fact]
        public void Cancel_CancelsTheBooking()
        {
            string supplierRef = Book(0).SupplierRef;

            HotelCancelRQRS response = Common.Deserialize<HotelCancelRQRS>(Run("cancel", Example("cancel").Replace("PASTE-SUPPLIERREF-FROM-BOOK", supplierRef)));

            Assert.Equal("Success", response.CancelStatus);
        }

        [Fact]
        public void Search_WithoutSerMapping_FindsNothingAndLogsCredentialsNotFound()
        {
            // Changing the supplier code from SER to HB leaves no Serhs mapping for the request.
            Assert.Empty(Search(_search.Replace("<SupplierCode>SER<", "<SupplierCode>HB<")).HotelStays);
            Assert.Contains("Credentials Not Found", Log());
        }

        [Fact]
        public void Search_SupplierAnswering0009_FindsNothing()
        {
            Assert.Empty(Search(_search.Replace("serhs-demo", "wrong")).HotelStays);
            Assert.Contains("supplier interation failed", Log());
        }

        [Fact]
        public void Search_StayWithinTheReleaseDays_IsNonRefundable()
        {
            // Moves the stay to 5 and 7 days from today, so the release dates fall before the
            // search.
            string soon = _search.Replace("2030-06-10", DateTime.Today.AddDays(5).ToString("yyyy-MM-dd")).Replace("2030-06-12", DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"));

            Assert.All(Search(soon).HotelStays, h => Assert.Equal("Non Refundable", h.BasicPropertyInfo.CnxPolicy));
        }

        [Fact]
        public void MapHotelBoardBasis_LeavesAnUnknownBoardOutOfTheMasterCodes()
        {
            // An unknown board name comes back unchanged but isn't taken as a master code.
            Assert.Equal("Self Catering", MapHotelBoardBasis.GetMappedBoardBasis("Self Catering"));
            Assert.False(MapHotelBoardBasis.IsMasterBoardBasis("Self Catering"));
        }
    }
}
