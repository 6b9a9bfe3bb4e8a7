/*
 * Connects the hotel engine to one XML hotel supplier over HTTP POST, covering search, room
 * pricing, pre-booking rate checks, booking and cancellation. Search builds an availability
 * request for each city or area code, in parallel when several comma-separated codes are given. It
 * parses the replies into HotelStay records and caches the raw XML under the trace id, which Price
 * and a meal-filtered Search reuse instead of calling again. Price packs supplier identifiers and
 * an encoded price into each RoomTypeCode, which CheckRates and Book later split by position.
 * CheckRates must run before Book for the same trace id, because Book reads the cached rate-check
 * reply for the pre-booking code.
 */
using HotelBookingEngine;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using Core;
using System.Xml;
using System.Data;
using System.Linq;
using System.Configuration;
using System.Security;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace HotelSources
{
    /// <summary>
    /// Implements IHotel. One instance carries credentials, the trace id and the last search
    /// request across calls, so each public entry point loads credentials and sets the trace id or
    /// search request before any XML is built.
    /// </summary>
    public class SerhsTourism : IHotel
    {
        #region priavteMembers
        /// <summary>
        /// Set by Search and Price and read by GetSearchRQ, GetSearchRS and GetRoomRS. Those
        /// private methods assume it is not null and that its Request, CurrencyConversion and Agent
        /// members are filled.
        /// </summary>
        private HotelSearchRQ _searchRequest;
        /// <summary>
        /// These three fields are filled by getCredentials and written as single-quoted attributes
        /// into the client element of every request; HideCredentials masks the password before any
        /// request text is logged or saved.
        /// </summary>
        public string _userName = string.Empty;
        public string _password = string.Empty;
        public string _Branch = string.Empty;
        /// <summary>
        /// Every audit key, the sessionId attribute of each request and the cache keys for search,
        /// rate-check and parsed-room XML are built from this value, so the calls of one booking
        /// flow must share a trace id.
        /// </summary>
        string traceid = string.Empty;
        /// <summary>
        /// One endpoint serves every request type; the type attribute inside the request body
        /// selects availability, pre-booking, confirmation or cancellation.
        /// </summary>
        public static string HotelActionURL = "https://apissl.serhstourism.com/wsserhs/serhstourism"; //Live
        #endregion

        #region Search
        public SerhsTourism()
        {

        }

        /// <summary>
        /// Adds this supplier's results to response.HotelStays, which may already hold stays from
        /// other sources. Without a meal type it calls the supplier; with one it only re-parses the
        /// cached reply through Search_Filter, so a meal-filtered search relies on an earlier
        /// unfiltered search with the same trace id. Every failure is written to the audit log
        /// instead of being thrown.
        /// </summary>
        public void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response)
        {
            try
            {
                // Credentials must be loaded first because the request builders read _userName,
                // _password and _Branch.
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    _searchRequest = pSearchRequest;
                    traceid = _searchRequest.TraceId;
                    // Running totals over all parsed replies: SupplierCount is the number of
                    // accommodation elements received and ParseCount the number of stays actually
                    // added; both go into the audit record.
                    int SupplierCount = 0;
                    int ParseCount = 0;

                    if (string.IsNullOrEmpty(_searchRequest.Request.MealType))
                    {
                        string searchRQ = string.Empty, searchRS = string.Empty;
                        try
                        {
                            // A comma means several city or area codes, each sent as its own
                            // supplier request; a single code takes the plain path further down.
                            if (pSearchRequest.Request.HotelCity.SerhsTourismCode.Contains(","))
                            {
                                string ResponseXml = string.Empty;
                                string RequestXml = string.Empty;

                                // Stays from all codes are collected into a separate response and
                                // merged only if at least one was found. It shares the caller's
                                // Filter object, so rating and meal filter values still accumulate
                                // into the caller's response.
                                HotelSearchRS response_multi = new HotelSearchRS();
                                response_multi.HotelStays = new List<HotelStay>();
                                response_multi.Filter = response.Filter;

                                // Codes are requested concurrently. The shared values
                                // (response_multi, RequestXml, ResponseXml and both counters) are
                                // only touched inside the lock on response_multi, so replies are
                                // parsed one at a time even though the HTTP calls overlap.
                                Parallel.ForEach(pSearchRequest.Request.HotelCity.SerhsTourismCode.Split(','), CityCode =>
                                {
                                    string Request = GetSearchRQ(CityCode), searchRS = string.Empty;

                                    if (GetSupplierRS(Request, HotelActionURL, ref searchRS)) lock (response_multi)
                                    {
                                        // The exact single-quoted declaration written by
                                        // GetSearchRQ is removed so the requests can sit together
                                        // inside one HotelRequests wrapper.
                                        RequestXml += HideCredentials(Request).Replace("<?xml version='1.0' encoding='utf-8'?>", "");
                                        // The concatenated raw replies become the cache saved
                                        // below, which Price and Search_Filter later load as one
                                        // document holding several response elements.
                                        ResponseXml += searchRS;
                                        GetSearchRS(searchRS, ref response_multi, ref SupplierCount, ref ParseCount);
                                    }
                                    else
                                    {
                                        // A failed code is saved under its own key, with the code
                                        // placed before the trace id, and is audited; the
                                        // remaining codes carry on.
                                        Core.Audit.SaveXml("Serhs/Search/RQ_" + CityCode + traceid, HideCredentials(Request), "");
                                        Core.Audit.SaveXml("Serhs/Search/RS_" + CityCode + traceid, searchRS, "");
                                        Core.Audit.Add(traceid, EventType.MultiCitySearch.ToString(), "supplier interation failed", string.Empty, HotelSource.Serhs.ToString(), false, HideCredentials(Request), searchRS, 0, 0);
                                    }
                                });
                                // The combined XML is saved and audited only when at least one
                                // stay was parsed; otherwise nothing is cached under the plain
                                // trace id key, and a later Price call will query the supplier
                                // again.
                                if (response_multi != null && response_multi.HotelStays != null && response_multi.HotelStays.Count > 0)
                                {
                                    Core.Audit.SaveXml("Serhs/Search/RQ_" + traceid, "<HotelRequests>" + RequestXml + "</HotelRequests>", "");
                                    Core.Audit.SaveXml("Serhs/Search/RS_" + traceid, "<HotelResults>" + ResponseXml + "</HotelResults>", "");

                                    // Appended rather than assigned, so stays already in the
                                    // caller's response are kept.
                                    response.HotelStays = response.HotelStays.Concat(response_multi.HotelStays.ToList()).ToList();
                                    Core.Audit.Add(traceid, EventType.MultiCitySearch.ToString(), "successfull supplier interation", string.Empty, HotelSource.Serhs.ToString(), true, "<HotelRequests>" + RequestXml + "</HotelRequests>", "<HotelResults>" + ResponseXml + "</HotelResults>", SupplierCount, ParseCount);
                                }
                            }
                            else { searchRQ = GetSearchRQ(); Core.Audit.SaveXml("Serhs/Search/RQ_" + traceid, HideCredentials(searchRQ), ""); }
                        }
                        catch (System.Exception ex)
                        {
                            Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), "error while generating search request:-" + ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
                        }
                        // Reached by both paths, so the comma check is repeated to keep the
                        // multi-city case out; for a single code this posts the request built
                        // above.
                        if (!pSearchRequest.Request.HotelCity.SerhsTourismCode.Contains(",") && GetSupplierRS(searchRQ, HotelActionURL, ref searchRS))
                        {
                            try
                            {
                                // The cache is wrapped in HotelResults so it has the same shape as
                                // the multi-city cache and matches the HotelResults path in
                                // GetRoomRS; parsing uses the unwrapped text, which the descendant
                                // XPath in GetSearchRS reads either way.
                                Core.Audit.SaveXml("Serhs/Search/RS_" + traceid, "<HotelResults>" + searchRS + "</HotelResults>", "");
                                // The counters updated during this parse go straight into the
                                // audit entry on the next line.
                                GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                                Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), "successfull supplier interation", string.Empty, HotelSource.Serhs.ToString(), true, HideCredentials(searchRQ), searchRS, SupplierCount, ParseCount);
                            }
                            catch (System.Exception ex)
                            {
                                Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, HideCredentials(searchRQ), "", 0, 0);
                            }
                        }
                        else
                        {
                            // Only the single-code path logs here; multi-city failures were
                            // already logged per code inside the parallel loop.
                            if (!pSearchRequest.Request.HotelCity.SerhsTourismCode.Contains(","))
                            {
                                Core.Audit.SaveXml("Serhs/Search/RS_" + traceid, searchRS, "");
                                Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), "supplier interation failed", string.Empty, HotelSource.Serhs.ToString(), false, HideCredentials(searchRQ), searchRS, 0, 0);
                            }
                        }
                    }
                    else
                        Search_Filter(ref response);
                }
                else
                    Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), "Credentials Not Found", string.Empty, HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
            catch (System.Exception ex)
            {
                Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
        }

        /// <summary>
        /// Re-parses the cached search reply for the current trace id instead of calling the
        /// supplier; GetSearchRS then drops boards whose mapped meal type is not in the request's
        /// MealType list. It relies on Search having just set _searchRequest and traceid and on an
        /// earlier unfiltered search having saved the cache.
        /// </summary>
        public void Search_Filter(ref HotelSearchRS response)
        {
            try
            {
                string searchRS = string.Empty;
                try
                {
                    int SupplierCount = 0, ParseCount = 0;
                    // If the cached text is empty, LoadXml inside GetSearchRS throws and that
                    // method's own catch logs it, so no stays are added and no exception reaches
                    // this catch.
                    searchRS = Audit.FetchHotelXml("Serhs/Search/RS_" + traceid, "");
                    GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                }
                catch (Exception ex)
                {
                    Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), "exception while applying mealtype filter: Exception- " + ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, Common.Serialize(_searchRequest), "", 0, 0);
                }
            }
            catch (System.Exception ex)
            {
                Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }

        }


        #endregion

        #region Price

        /// <summary>
        /// Returns serialized room rates for one hotel, where HotelId has the form 'engine
        /// id|supplier code'. It prefers the cached search XML for the trace id and queries the
        /// supplier again only when that cache is empty. On any failure the returned string is
        /// empty.
        /// </summary>
        public string Price(HotelSearchRQ pSearchRequest, string HotelId)
        {
            string _pricedResponse = string.Empty;
            if (getCredentials(pSearchRequest.AgentSupplierMapping))
            {
                string priceRQ = string.Empty; string priceRS = string.Empty;
                _searchRequest = pSearchRequest;
                traceid = _searchRequest.TraceId;

                try
                {
                    priceRS = Core.Audit.FetchHotelXml("Serhs/Search/RS_" + traceid, "");
                    // An empty cache triggers a fresh availability request. priceRQ stays empty
                    // when the cache was used, and that emptiness tells the code below not to
                    // re-save the reply.
                    if (priceRS == string.Empty)// get search using price
                    { priceRQ = GetSearchRQ(); }
                }
                catch (System.Exception ex)
                {
                    Core.Audit.Add(traceid, EventType.RoomPrice.ToString(), "error while generating search request: Exception - " + ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, HideCredentials(priceRQ), "", 0, 0);
                }

                // Short-circuits: with a cached reply no supplier call is made.
                if (priceRS != string.Empty || GetSupplierRS(priceRQ, HotelActionURL, ref priceRS))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(priceRQ))
                        {
                            // A freshly fetched reply is wrapped in HotelResults so GetRoomRS
                            // finds it the same way as the cached form, and it then replaces the
                            // cache.
                            priceRS = "<HotelResults>" + priceRS + "</HotelResults>";
                            Core.Audit.SaveXml("Serhs/Search/RS_" + traceid, priceRS, "");
                        }

                        _pricedResponse = GetRoomRS(priceRS, HotelId);
                        // CheckRatesRS later reloads this parsed room list under the same key and
                        // writes an updated price back into it.
                        Core.Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Serhs.ToString(), _pricedResponse, "");
                    }
                    catch (System.Exception ex)
                    {
                        Core.Audit.Add(traceid, EventType.RoomPrice.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, HideCredentials(priceRQ), "", 0, 0);
                    }
                }
                else
                    Core.Audit.Add(traceid, EventType.RoomPrice.ToString(), "exception while supplier interation", string.Empty, HotelSource.Serhs.ToString(), false, HideCredentials(priceRQ), priceRS, 0, 0);
            }
            else
            {
                Core.Audit.Add(traceid, EventType.RoomPrice.ToString(), "Credentials Not Found", string.Empty, HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
            return _pricedResponse;
        }

        #endregion

        #region privatemethods

        #region search

        /// <summary>
        /// Builds the availability request XML from _searchRequest. CityCode is used only when the
        /// configured code holds commas, in which case Search calls this once per code; otherwise
        /// the whole configured code is sent. The trace id goes into the sessionId attribute.
        /// </summary>
        private string GetSearchRQ(string CityCode="")
        {
            Request Request = _searchRequest.Request;
            StringBuilder _requestBody = new StringBuilder();

            _requestBody.Append("<?xml version='1.0' encoding='utf-8'?>");
            _requestBody.Append("<request type='ACCOMMODATIONS_AVAIL' version='4.1' sessionId='" + traceid + "'>");
            // Credentials are written as single-quoted attributes; HideCredentials depends on
            // exactly this quoting to mask the password in logs.
            _requestBody.Append("<client code='" + _userName + "' branch='" + _Branch + "' password='" + _password + "'/>");
            _requestBody.Append("<language code='ENG'/>");
            #region searchCriteria
            _requestBody.Append("<searchCriteria>");
            // The client's nationality is sent as the country criterion.
            _requestBody.Append("<criterion type='0' code='country' value='"+ _searchRequest.GeneralInfo.ClientNationality +"'/>");
            // A code containing the letter 'a' is sent as an area criterion, any other as a city
            // criterion. The test runs on the full configured string, so in the multi-city case
            // one 'a' anywhere sends every code as an area.
            if (Request.HotelCity.SerhsTourismCode.Contains("a"))//for get hotel by area id
                _requestBody.Append("<criterion type='0' code='area' value='" + (_searchRequest.Request.HotelCity.SerhsTourismCode.Contains(",") ? CityCode : _searchRequest.Request.HotelCity.SerhsTourismCode) + "'/>");
            else
                _requestBody.Append("<criterion type='0' code='city' value='" + (_searchRequest.Request.HotelCity.SerhsTourismCode.Contains(",") ? CityCode : _searchRequest.Request.HotelCity.SerhsTourismCode) + "'/>");
            _requestBody.Append("<criterion type='1' code='accommodationType' value='0'/>");
            // SerhsTourismHC is a comma-separated list of accommodation codes; each non-empty
            // entry becomes its own criterion with the code in square brackets, so '12,,34' yields
            // two criteria, [12] and [34].
            if (!string.IsNullOrEmpty(_searchRequest.Request.HotelCity.SerhsTourismHC))
            {
                for (int i = 0; i < Request.HotelCity.SerhsTourismHC.Split(',').Length; i++)
                {
                    if(!string.IsNullOrEmpty(Request.HotelCity.SerhsTourismHC.Split(',')[i]))
                        _requestBody.Append("<criterion type='1' code='accommodationCode' value='["+ Request.HotelCity.SerhsTourismHC.Split(',')[i] + "]'/>");
                }
            }
            _requestBody.Append("<criterion type='2' code='priceType' value='3'/>");
            _requestBody.Append("<criterion type='2' code='cancelPolicies' value='1'/>");
            _requestBody.Append("</searchCriteria>");
            #endregion
            // Dates go out as yyyyMMdd, the same layout GetSearchRS later reads back from
            // releaseDate attributes.
            _requestBody.Append("<period start='" + Request.StayDateRange.Start.ToString("yyyyMMdd") + "' end='" + Request.StayDateRange.End.ToString("yyyyMMdd") + "'/>");
            _requestBody.Append("<rooms>");
            foreach (RoomStayCandidatesType rApp in Request.Rooms)
            {
                // Guest counts are looked up by PaxCode: the '10' entry gives adults and the '8'
                // entry children. First() throws when a room has no '10' entry, which stops
                // request building and is logged by Search.
                var GuestDetails = rApp.GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault();
                // The children attribute is an empty string, not zero, when the room has no '8'
                // entry.
                _requestBody.Append("<room type='1' adults='" + rApp.GuestCounts.Where(a => a.PaxCode == "10").First().Count + "' children='" + (GuestDetails != null ? GuestDetails.Count.ToString() : "") + "'>");

                if (GuestDetails != null)
                {
                    // One child element per counted child, with ages taken by position from the
                    // comma-separated Age text; Count 2 with Age '5,9' sends 5 and 9. Fewer ages
                    // than Count makes the index throw.
                    for (int Child = 0; Child <= GuestDetails.Count - 1; Child++)
                    {
                        _requestBody.Append("<child age='" + GuestDetails.Age.Split(',')[Child] + "'/>");
                    }
                }
                
                _requestBody.Append("</room>");
            }

            _requestBody.Append("</rooms>");
            _requestBody.Append("</request>");
            return _requestBody.ToString();
        }

        /// <summary>
        /// Turns one availability reply into HotelStay entries appended to response.HotelStays,
        /// keeping for each hotel the cheapest board that passes the meal filter, converted by the
        /// factor of the EUR conversion entry. It also grows the comma-separated HotelRating and
        /// Meals strings on response.Filter. The counters are passed by ref so Search can sum them
        /// over several replies. Any exception is logged and ends parsing, keeping stays already
        /// added.
        /// </summary>
        private void GetSearchRS(string searchRS, ref HotelSearchRS response, ref int SupplierCount, ref int ParseCount)
        {
            try
            {
                XmlDocument XMLDoc = new System.Xml.XmlDocument();
                XMLDoc.LoadXml(searchRS);
                // Used only as an emptiness check: with no accommodation element nothing is parsed
                // or added.
                XmlNode HtlNode = XMLDoc.SelectSingleNode("//response/accommodations/accommodation");

                if (HtlNode != null)
                {
                    decimal totalAmount = 0;
                    string mealType = string.Empty, bedType = string.Empty;
                    // Takes the conversion entry whose FromCurrency is EUR; without one,
                    // FirstOrDefault yields null, the property access throws and the catch below
                    // logs it before any stay is added.
                    decimal ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "EUR").FirstOrDefault().CurrentConversionFactor;
                    // Static hotel data is loaded once per search request and stored on it, so
                    // later parses for other codes or Search_Filter reuse it.
                    if (_searchRequest.dsHotelData == null)
                    {
                        HotelStaticData Hsource = new HotelStaticData();
                        Hsource.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                        _searchRequest.dsHotelData = Hsource.GetHotelDetail();
                    }

                    // GetElementsByTagName searches the whole document, so with a multi-response
                    // cache every accommodation of every response is counted and parsed.
                    SupplierCount = SupplierCount + XMLDoc.GetElementsByTagName("accommodation").Count;
                    foreach (XmlNode hotel in XMLDoc.GetElementsByTagName("accommodation"))
                    {
                        HotelStay h = new HotelStay();
                        h.SourceId = (int)HotelSource.Serhs;

                        h.BasicPropertyInfo = new BasicPropertyInfoType();
                        if (hotel.SelectSingleNode("offer") != null)
                            h.BasicPropertyInfo.Offer = hotel.SelectSingleNode("offer/@name").Value;
                        if (hotel.Attributes["code"] != null)
                            h.BasicPropertyInfo.HotelCode = hotel.Attributes["code"].InnerText;
                        // Static data is applied first; the supplier values below only fill the
                        // name, address and star rating where it left them empty.
                        HotelProperty.GetCommonHotelInfo(_searchRequest.dsHotelData, "SerhsTourism", ref response, ref h);

                        #region basicproperty
                        HtlNode = hotel.Attributes["name"];
                        if (HtlNode != null && string.IsNullOrEmpty(h.BasicPropertyInfo.HotelName))
                            h.BasicPropertyInfo.HotelName = HtlNode.Value;

                        HtlNode = hotel.SelectSingleNode("city"); // address node
                        // When the city node is used, the address gets a one-element line array
                        // with no text plus the city name.
                        if (HtlNode != null && (h.BasicPropertyInfo.Address == null || h.BasicPropertyInfo.Address.AddressLines == null))
                        {
                            h.BasicPropertyInfo.Address = new AddressType();
                            h.BasicPropertyInfo.Address.AddressLines = new string[1];
                            h.BasicPropertyInfo.Address.CityName = HtlNode.Attributes["name"].InnerText;
                        }

                        HtlNode = hotel.SelectSingleNode("category"); // starrating
                        if (HtlNode != null && string.IsNullOrEmpty(h.BasicPropertyInfo.StarRating))
                        {
                            // Only the first character of the category name goes to GetStarRating;
                            // a name beginning with '4' passes '4'.
                            h.BasicPropertyInfo.StarRating = HotelProperty.GetStarRating(HtlNode.Attributes["name"].InnerText.Substring(0, 1));

                            // Filter strings are comma-joined lists grown without repeats;
                            // Contains is a substring test on the whole string.
                            if (response.Filter.HotelRating == null || !response.Filter.HotelRating.Contains(h.BasicPropertyInfo.StarRating))
                            {
                                response.Filter.HotelRating += (!string.IsNullOrEmpty(response.Filter.HotelRating) ? "," : "") + h.BasicPropertyInfo.StarRating;
                            }
                        }
                        #endregion
                        // Reset for each hotel: totalAmount tracks the cheapest accepted board
                        // across all of this hotel's concepts, and bedType records that board's
                        // mapped meal name.
                        totalAmount = 0;
                        mealType = string.Empty;
                        bedType = string.Empty;
                        XmlNodeList conceptNodes = hotel.SelectNodes("concepts/concept");
                        foreach (XmlNode concept in conceptNodes)
                        {
                            // cancelID is reset per concept and set only when a board becomes the
                            // new cheapest, so a concept whose boards are all dearer than an
                            // earlier concept's best leaves it empty and produces no policy text.
                            string cancelID = string.Empty;
                            foreach (XmlNode room in concept.SelectNodes("boards/board"))
                            {
                                mealType = MapHotelBoardBasis.GetMappedBoardBasis(room.Attributes["name"].InnerText);
                                // Meal filter: with no MealType every board passes; otherwise the
                                // mapped name must equal one of the upper-cased comma-separated
                                // values, so MealType 'x,y' accepts mapped values 'X' or 'Y'.
                                if (string.IsNullOrEmpty(_searchRequest.Request.MealType) || _searchRequest.Request.MealType.ToUpper().Split(',').Contains(mealType))
                                {
                                    if (response.Filter.Meals == null || !response.Filter.Meals.Contains(mealType))
                                    {
                                        // Only master board types enter the response-wide Meals
                                        // filter, while the hotel's own Meals list takes every
                                        // accepted mapped type.
                                        if (MapHotelBoardBasis.IsMasterBoardBasis(mealType))
                                            response.Filter.Meals += (!string.IsNullOrEmpty(response.Filter.Meals) ? "," : "") + mealType;
                                    }

                                    if (h.BasicPropertyInfo.Meals == null || !h.BasicPropertyInfo.Meals.Contains(mealType))
                                        h.BasicPropertyInfo.Meals += (!string.IsNullOrEmpty(h.BasicPropertyInfo.Meals) ? "," : "") + mealType;

                                    HtlNode = room.SelectSingleNode("price");
                                    if (HtlNode != null)
                                    {
                                        #region Code to filter cheapest rate
                                        string DBLOccupancy = "";
                                        // minAmount is used when present and larger than amount,
                                        // otherwise amount; minAmount 120 with amount 100 gives
                                        // 120. When neither is present DBLOccupancy stays empty,
                                        // matches no branch below and leaves totalAmount
                                        // unchanged.
                                        if (HtlNode.Attributes["minAmount"] != null && HtlNode.Attributes["minAmount"].Value != "" && Convert.ToDecimal(HtlNode.Attributes["minAmount"].Value) > Convert.ToDecimal(HtlNode.Attributes["amount"].Value)) DBLOccupancy = HtlNode.Attributes["minAmount"].Value;
                                        else if (HtlNode.Attributes["amount"] != null && HtlNode.Attributes["amount"].Value != "") DBLOccupancy = HtlNode.Attributes["amount"].Value;

                                        // Price text is normalised by its separators, assuming the
                                        // current culture reads '.' as the decimal point: a lone
                                        // comma is a decimal comma, so '85,50' becomes 85.50, and
                                        // a lone point is parsed as it stands. Text with no
                                        // separator at all, such as '100', matches none of the
                                        // three branches and is skipped.
                                        if (DBLOccupancy.Contains(",") && !DBLOccupancy.Contains("."))
                                        {
                                            // A board becomes the new best when nothing is held
                                            // yet (totalAmount 0) or it is cheaper.
                                            if (totalAmount == 0 || totalAmount > Convert.ToDecimal(DBLOccupancy.Replace(",", ".")))
                                            {
                                                if (room.Attributes["cancelPolicyId"] != null)
                                                    cancelID = room.Attributes["cancelPolicyId"].InnerText;
                                                bedType = MapHotelBoardBasis.GetMappedBoardBasis(room.Attributes["name"].InnerText);
                                                totalAmount = Convert.ToDecimal(DBLOccupancy.Replace(",", "."));
                                            }
                                        }
                                        else if (DBLOccupancy.Contains(".") && !DBLOccupancy.Contains(","))
                                        {
                                            if (totalAmount == 0 || totalAmount > Convert.ToDecimal(DBLOccupancy.Replace(",", ".")))
                                            {
                                                if (room.Attributes["cancelPolicyId"] != null)
                                                    cancelID = room.Attributes["cancelPolicyId"].InnerText;
                                                bedType = MapHotelBoardBasis.GetMappedBoardBasis(room.Attributes["name"].InnerText);
                                                totalAmount = Convert.ToDecimal(DBLOccupancy.Replace(".", ",").Replace(",", "."));
                                            }
                                        }
                                        else if (DBLOccupancy.Contains(".") && DBLOccupancy.Contains(","))
                                        {
                                            // With both separators the comma is the decimal mark
                                            // and points are grouping: '1.234,56' splits into
                                            // '1.234' and '56', becomes '1,234.56', and
                                            // Convert.ToDecimal reads 1234.56 under a culture with
                                            // '.' as decimal point and ',' as group separator.
                                            string[] arrDouble = DBLOccupancy.Split(',');
                                            String d = arrDouble[0].Replace('.', ',') + "." + arrDouble[1];
                                            if (totalAmount == 0 || totalAmount > Convert.ToDecimal(d))
                                            {
                                                if (room.Attributes["cancelPolicyId"] != null)
                                                    cancelID = room.Attributes["cancelPolicyId"].InnerText;
                                                bedType = MapHotelBoardBasis.GetMappedBoardBasis(room.Attributes["name"].InnerText);
                                                totalAmount = Convert.ToDecimal(d);
                                            }
                                        }
                                        #endregion

                                        // Policy text is built only when this board became the
                                        // cheapest in its concept and carried a cancelPolicyId.
                                        if (!string.IsNullOrEmpty(cancelID))
                                        {

                                            CancelPenaltiesType cPenalty = new CancelPenaltiesType();
                                            // Policies are read from the concept, and only those
                                            // whose id equals the board's cancelPolicyId are used.
                                            XmlNodeList cancellationPolicyList = concept.SelectNodes("cancelPolicies/cancelPolicy");
                                            List<CommonCancelPolicy> CommonCancelPolicyList = new List<CommonCancelPolicy>();
                                            List<CancelPenaltyType> CancelPolicyList = new List<CancelPenaltyType>();
                                            if (cancellationPolicyList != null && cancellationPolicyList.Count > 0)
                                            {
                                                List<CancelPenaltyType> cancelPolicyBreakup = new List<CancelPenaltyType>();
                                                foreach (XmlNode ce in cancellationPolicyList)
                                                {
                                                    CommonCancelPolicy commonCancel = new CommonCancelPolicy();
                                                    if (ce.Attributes["id"].InnerText == cancelID)
                                                    {
                                                        CancelPenaltyType cancelPolicy = new CancelPenaltyType();
                                                        cancelPolicy.AmountPercent = new AmountPercentType();
                                                        // Type 1 is a percentage of the stay price, type 2 a
                                                        // fixed value, type 3 a number of nights. Type 1
                                                        // with value '50' on a 200 total at factor 1 gives
                                                        // 100. For types 2 and 3 the tracked amount is the
                                                        // whole converted stay price, not the policy value.
                                                        if (ce.Attributes["type"].InnerText == "1")
                                                        {
                                                            cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.Percent;
                                                            cancelPolicy.AmountPercent.Percent = Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", "."));
                                                            commonCancel.Amount = Math.Round(totalAmount * Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", ".")) * ConversionRate / 100, 2);
                                                        }
                                                        else if (ce.Attributes["type"].InnerText == "2")
                                                        {
                                                            cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.FixedValue;
                                                            cancelPolicy.AmountPercent.Amount = Math.Round(Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", ".")) * ConversionRate, 2);
                                                            commonCancel.Amount = Math.Round(totalAmount * ConversionRate, 2);

                                                        }
                                                        else if (ce.Attributes["type"].InnerText == "3")
                                                        {
                                                            cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                                            cancelPolicy.AmountPercent.NmbrOfNights = Convert.ToInt16(ce.Attributes["value"].InnerText.Split(',')[0].Trim());
                                                            commonCancel.Amount = Math.Round(totalAmount * ConversionRate, 2);
                                                        }
                                                        // releaseDate is an 8-digit yyyyMMdd value rebuilt
                                                        // as yyyy-MM-dd for Convert.ToDateTime; a shorter
                                                        // value makes Substring throw.
                                                        string ReleaseDate = ce.Attributes["releaseDate"].InnerText.Substring(0, 4) + "-" + ce.Attributes["releaseDate"].InnerText.Substring(4, 2) + "-" + ce.Attributes["releaseDate"].InnerText.Substring(6, 2);
                                                        CancelPolicy.getCancelPolicyDeadLine(ref cancelPolicy, _searchRequest.Agent, Convert.ToDateTime(ReleaseDate), Convert.ToDateTime(ReleaseDate), traceid, HotelSource.Serhs.ToString(), ref cancelPolicyBreakup);
                                                        // Each penalty runs from its release date moved back
                                                        // by the agent's PrePaymentDeadline, never earlier
                                                        // than today, to the stay start moved back by the
                                                        // same days. With a 2-day deadline, a release 10
                                                        // days ahead starts 8 days ahead; a release 1 day
                                                        // ahead starts today.
                                                        commonCancel.End = _searchRequest.Request.StayDateRange.Start.AddDays(-_searchRequest.Agent.PrePaymentDeadline);
                                                        commonCancel.Start = Convert.ToDateTime(ReleaseDate).AddDays(-_searchRequest.Agent.PrePaymentDeadline) > DateTime.Now.Date ? Convert.ToDateTime(ReleaseDate).AddDays(-_searchRequest.Agent.PrePaymentDeadline) : DateTime.Now.Date;
                                                        CommonCancelPolicyList.Add(commonCancel);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Without supplier policies a single full-price
                                                // penalty from now until check-in is assumed, which
                                                // marks the rate non-refundable below unless the
                                                // price is zero.
                                                CommonCancelPolicy commonCancel = new CommonCancelPolicy();
                                                commonCancel.Amount = Math.Round(totalAmount * ConversionRate, 2);
                                                commonCancel.End = _searchRequest.Request.StayDateRange.Start;
                                                commonCancel.Start = DateTime.Now;
                                                CommonCancelPolicyList.Add(commonCancel);
                                                CancelPolicy.getDefaultCancelPolicy(ref cPenalty, _searchRequest.Request.StayDateRange.End);
                                            }

                                            // A penalty already in force today with a non-zero
                                            // amount marks the rate non-refundable; this is taken
                                            // before sorting because only membership matters.
                                            var CancelleationList = CommonCancelPolicyList.Where(o => o.Start.Date <= DateTime.Now.Date && o.Amount != 0).ToList();
                                            CommonCancelPolicyList = CommonCancelPolicyList.OrderBy(o => o.Start).ToList();
                                            // Distinct 'start_end' keys, in start order, define
                                            // the penalty windows; policies sharing both dates
                                            // collapse into one key.
                                            List<string> DateList = new List<string>();
                                            for (int CanPolicy = 0; CanPolicy < CommonCancelPolicyList.Count(); CanPolicy++)
                                            {
                                                var DateKey = CommonCancelPolicyList[CanPolicy].Start.Date.ToString() + "_" + CommonCancelPolicyList[CanPolicy].End.Date.ToString();
                                                DateList.Add(DateKey);
                                            }
                                            DateList = DateList.Distinct().ToList();
                                            // When nothing applies yet, a zero-amount window runs
                                            // from today to the day before the earliest penalty
                                            // start; an earliest start 8 days ahead gives a free
                                            // window from today to day 7.
                                            if (CancelleationList.Count == 0)
                                            {
                                                List<DateTime> RemoveDuplicate = CommonCancelPolicyList.OrderBy(i => i.Start).Select(o => o.Start).Distinct().ToList();
                                                if (RemoveDuplicate[0].Date > DateTime.Now.Date)
                                                {
                                                    CancelPenaltyType penalty = new CancelPenaltyType();
                                                    AmountPercentType amnt = new AmountPercentType();
                                                    amnt.Amount = 0;
                                                    amnt.BasisType = AmountPercentTypeBasisType.FixedValue;
                                                    penalty.AmountPercent = amnt;
                                                    penalty.Start = DateTime.Now.Date;
                                                    penalty.End = RemoveDuplicate[0].Date.AddDays(-1);
                                                    CancelPolicyList.Add(penalty);
                                                }
                                            }
                                            for (int i = 0; i < DateList.Count(); i++)
                                            {
                                                // A window's amount is the sum of every policy whose
                                                // range covers it.
                                                var DateLIstSorted = CommonCancelPolicyList.Where(o => o.Start.Date <= Convert.ToDateTime(DateList[i].Split('_')[0]).Date && o.End.Date >= Convert.ToDateTime(DateList[i].Split('_')[1]).Date).ToList();
                                                CancelPenaltyType penalty = new CancelPenaltyType();
                                                AmountPercentType amnt = new AmountPercentType();
                                                amnt.Amount = DateLIstSorted.Sum(o => o.Amount);
                                                amnt.BasisType = AmountPercentTypeBasisType.FixedValue;
                                                penalty.AmountPercent = amnt;
                                                penalty.Start = Convert.ToDateTime(DateList[i].Split('_')[0]).Date;
                                                penalty.End = Convert.ToDateTime(DateList[i].Split('_')[1]).Date;
                                                CancelPolicyList.Add(penalty);
                                            }
                                            if (CancelleationList.Count() > 0)
                                            {
                                                // Written on every board that reaches this point, so
                                                // the hotel shows the wording of the last such
                                                // board.
                                                h.BasicPropertyInfo.CnxPolicy = "Non Refundable";
                                            }


                                            else
                                            {
                                                List<DateTime> RemoveDuplicate = CommonCancelPolicyList.Select(o => o.Start).Distinct().ToList();
                                                // The first distinct start is the earliest because
                                                // the list was sorted above.
                                                h.BasicPropertyInfo.CnxPolicy = "Free CXL until " + RemoveDuplicate[0].ToString("dd/MM/yyyy");

                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // A hotel is added only when some accepted board had a parsed price above
                        // zero.
                        if (totalAmount > 0)
                        {
                            if (h.BasicPropertyInfo.BedType == null || !h.BasicPropertyInfo.BedType.Contains(bedType))
                                h.BasicPropertyInfo.BedType += (!string.IsNullOrEmpty(h.BasicPropertyInfo.BedType) ? "," : "") + bedType;

                            // The best price is converted and rounded to 2 places; 100.00 at
                            // factor 1.1 gives 110.00.
                            h.TotalAmount = Math.Round(totalAmount * ConversionRate, 2);
                            ParseCount += 1;

                            response.HotelStays.Add(h);
                        }
                   
                    }
                }
            }
            catch (System.Exception ex)
            {
                Core.Audit.Add(traceid, EventType.HotelSearch.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
        }

        /// <summary>
        /// Builds the serialized room list for the accommodation whose code equals the part after
        /// '|' in hotelId; '123|H45' selects code H45 and loads static data for engine id 123. Each
        /// board of each concept becomes one RoomsType priced in the agent's currency, with a
        /// RoomTypeCode carrying what CheckRates and Book need. Without an accommodations element
        /// under HotelResults/response the input XML is returned as is; with no matching code the
        /// result stays empty. Exceptions return a serialized error.
        /// </summary>
        private string GetRoomRS(string pPriceRS, string hotelId)
        {
            string result = string.Empty;
            try
            {
                #region MyRegion
                string[] id = hotelId.Split('|');
                string message = string.Empty;
                HotelRoomRS _response = new HotelRoomRS();
                List<RoomsType> roomRates = null;
                BasicAmenity _bAmenity = new BasicAmenity();
                string strHotelDescription = string.Empty;
                XmlDocument XMLdoc = new System.Xml.XmlDocument();
                XMLdoc.LoadXml(pPriceRS);

                _response.EchoToken = _searchRequest.EchoToken;
                _response.TransactionIdentifier = traceid;
                _response.TimeStamp = System.DateTime.Now;
                _response.SourceId = (int)HotelSource.Serhs;

                decimal ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "EUR").FirstOrDefault().CurrentConversionFactor;

                // The path starts at HotelResults, so only the wrapped form that Search and Price
                // save is accepted here.
                XmlNode HtlNode = XMLdoc.SelectSingleNode("HotelResults/response/accommodations");
                if (HtlNode != null)
                {

                    string accType = string.Empty;
                    foreach (XmlNode h in XMLdoc.SelectNodes("//accommodations/accommodation"))
                    {
                        accType = string.Empty;
                        // A missing code attribute, or a hotelId without '|', throws and ends in
                        // the serialized error.
                        if (h.Attributes["code"].InnerText == id[1])
                        {
                            accType = h.Attributes["type"].Value;

                            _response.HotelCode = h.Attributes["code"].Value;

                            HotelStaticData hsource = new HotelStaticData();
                            hsource.GTHotelId = id[0];
                            // Static data is reloaded by engine hotel id and replaces the data
                            // GetSearchRS stored on the search request.
                            _searchRequest.dsHotelData = hsource.GetHotelDetailByGTHotelId();
                            if (_searchRequest.dsHotelData != null)
                                HotelProperty.GetHotelData(ref _response, _searchRequest.dsHotelData, ref _bAmenity, ref strHotelDescription);
                            HtlNode = h.Attributes["name"];
                            if (HtlNode != null && string.IsNullOrEmpty(_response.HotelName))
                                _response.HotelName = HtlNode.Value;
                            HtlNode = h.SelectSingleNode("category");
                            if (HtlNode != null && HtlNode.Attributes["name"] != null && string.IsNullOrEmpty(_response.StarRating))
                                _response.StarRating = HotelProperty.GetStarRating(HtlNode.Attributes["name"].Value.Substring(0, 1));
                            _response.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                            _response.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                            HtlNode = h.SelectSingleNode("city");
                            if (HtlNode != null && string.IsNullOrEmpty(_response.CityName))
                            {
                                if (string.IsNullOrEmpty(_response.CityName) && (HtlNode.Attributes["name"] != null)) _response.CityName = HtlNode.Attributes["name"].Value;
                                if (HtlNode.Attributes["zipCode"] != null && !string.IsNullOrEmpty(HtlNode.Attributes["zipCode"].Value)) _response.PostCode = HtlNode.Attributes["zipCode"].Value;
                            }
                            if (string.IsNullOrEmpty(_response.CountryName) && (h.SelectSingleNode("country") != null)) _response.CountryName = h.SelectSingleNode("country/@name").Value;
                            HotelProperty.GetCityInfo(ref _response, _searchRequest.Request.HotelCity);
                            List<string> roomType = new List<string>();
                            List<string> boardBasis = new List<string>();
                            roomRates = new List<RoomsType>();
                            RoomsType roomRate = new RoomsType();
                            foreach (XmlNode node in h.SelectNodes("concepts/concept"))
                            {
                                string CancellationID = string.Empty;

                                foreach (XmlNode room in node.SelectNodes("boards/board"))
                                {
                                    roomType = new List<string>();
                                    boardBasis = new List<string>();
                                    roomRate = new RoomsType();
                                    roomRate.Status = "CheckRates";
                                    // Board and concept names are repeated once per requested room
                                    // with dots removed, giving GetHotelRoomInfo one entry per
                                    // room.
                                    for (int j = 0; j < _searchRequest.Request.Rooms.Length; j++)
                                    {
                                        boardBasis.Add(room.Attributes["name"].InnerText.Replace(".", ""));
                                        if (node.Attributes["name"] != null)
                                            roomType.Add(node.Attributes["name"].InnerText.Replace(".", ""));
                                    }
                                    if (boardBasis.All(x => x.Contains(room.Attributes["name"].InnerText.Replace(".", ""))))
                                        roomRate.FilterMealType = HotelBookingEngine.MapHotelBoardBasis.GetMappedBoardBasis(room.Attributes["name"].InnerText.Replace(".", "").ToUpper());
                                    roomRate.RoomType = HotelRoomsInfo.GetHotelRoomInfo(roomType);
                                    roomRate.BoardBasis = HotelRoomsInfo.GetHotelRoomInfo(boardBasis);
                                    // CancellationID is kept per concept and only overwritten by
                                    // boards carrying a cancelPolicyId, so a board without one
                                    // reuses the previous board's policy id.
                                    if (room.Attributes["cancelPolicyId"] != null)
                                        CancellationID = room.Attributes["cancelPolicyId"].InnerText;
                                    string OfferID = string.Empty;
                                    XmlNodeList offerNode = room.SelectNodes("offer");
                                    if (offerNode.Count > 0 && offerNode[0].Attributes["name"] != null)
                                    {
                                        // OfferID is 'code^name': CheckRatesRQ sends the part
                                        // before '^' as the offer, and CheckRatesRS and
                                        // GetBookingRS show the part after it.
                                        OfferID = offerNode[0].Attributes["code"].Value + "^" + offerNode[0].Attributes["name"].Value;
                                        roomRate.Offer = offerNode[0].Attributes["name"].Value;
                                    }
                                    XmlNodeList supplinfoNodes = room.SelectNodes("extraCharges/extraCharge");
                                    string supplinfo = string.Empty;
                                    if (supplinfoNodes.Count > 0)
                                    {
                                        message = string.Empty;
                                        foreach (XmlNode extraCharge in supplinfoNodes) // supplment Additional property
                                        {
                                            // AdditionalDetails joins each extra charge's name
                                            // with '<br/>', adding its type except for CITYTAX,
                                            // then the first price amount of the concept when the
                                            // concept has prices.
                                            message += (!string.IsNullOrEmpty(message) ? "<br/>" : "") + extraCharge.Attributes["name"].InnerText + (extraCharge.Attributes["code"].InnerText != "CITYTAX" ? " " + extraCharge.Attributes["type"].InnerText : "");
                                            XmlNodeList priceNodes = node.SelectNodes("prices/price");
                                            string extrainfo = string.Empty;
                                            if (priceNodes != null && priceNodes.Count > 0)
                                            {
                                                foreach (XmlNode priceNode in priceNodes)
                                                {
                                                    // extrainfo lists
                                                    // start*end*from*to*amount*currencyCode*type of the
                                                    // extra charge. Inside supplinfo it follows
                                                    // code*name*obligatory*type, so splitting one
                                                    // supplinfo entry on '*' puts the name at index 1,
                                                    // the type at 3, the start at 4 and the amount at 8,
                                                    // which is what CheckRatesRS and GetBookingRS read.
                                                    extrainfo = (extrainfo != "" ? "," : "") + extraCharge.Attributes["start"].InnerText + "*" + extraCharge.Attributes["end"].InnerText + "*"
                                                        + extraCharge.Attributes["from"].InnerText + "*" + extraCharge.Attributes["to"].InnerText + "*" + extraCharge.Attributes["amount"].InnerText + "*" + extraCharge.Attributes["currencyCode"].InnerText + "*" + extraCharge.Attributes["type"].InnerText;
                                                }
                                                message += priceNodes[0].Attributes["amount"].InnerText;
                                            }

                                            roomRate.AdditionalDetails = message;
                                            // Extra charges are separated by ';' inside supplinfo,
                                            // which becomes part 5 of RoomTypeCode.
                                            supplinfo += (supplinfo != "" ? ";" : "") + extraCharge.Attributes["code"].InnerText + "*" + extraCharge.Attributes["name"].InnerText + "*" + extraCharge.Attributes["obligatory"].InnerText + "*" + extraCharge.Attributes["type"].InnerText + "*" + extrainfo;
                                        }

                                    }

                                    #region Total Price
                                    HtlNode = room.SelectSingleNode("price");
                                    if (HtlNode != null)
                                    {
                                        #region Code to filter cheapest rate
                                        string DBLOccupancy = "";
                                        decimal TotalAmount = 0;
                                        // Same minAmount/amount choice and separator handling as
                                        // GetSearchRS, but without a cheapest comparison: each
                                        // board keeps its own price.
                                        if (HtlNode.Attributes["minAmount"] != null && HtlNode.Attributes["minAmount"].Value != "" && Convert.ToDecimal(HtlNode.Attributes["minAmount"].Value) > Convert.ToDecimal(HtlNode.Attributes["amount"].Value)) DBLOccupancy = HtlNode.Attributes["minAmount"].Value;
                                        else if (HtlNode.Attributes["amount"] != null && HtlNode.Attributes["amount"].Value != "") DBLOccupancy = HtlNode.Attributes["amount"].Value;

                                        if (DBLOccupancy.Contains(",") && !DBLOccupancy.Contains("."))
                                        {
                                                TotalAmount = Convert.ToDecimal(DBLOccupancy.Replace(",", "."));
                                        }
                                        else if (DBLOccupancy.Contains(".") && !DBLOccupancy.Contains(","))
                                        {
                                                TotalAmount = Convert.ToDecimal(DBLOccupancy.Replace(".", ",").Replace(",", "."));
                                        }
                                        else if (DBLOccupancy.Contains(".") && DBLOccupancy.Contains(","))
                                        {
                                            string[] arrDouble = DBLOccupancy.Split(',');
                                            String d = arrDouble[0].Replace('.', ',') + "." + arrDouble[1];
                                            if (TotalAmount == 0 || TotalAmount > Convert.ToDecimal(d))

                                                TotalAmount = Convert.ToDecimal(d);
                                          
                                        }
                                        #endregion
                                        // TotalPrice is still in the supplier's currency here; it
                                        // is encoded into the key before conversion.
                                        roomRate.TotalPrice = TotalAmount;
                                        // RoomTypeCode parts: 0 concept, 1 board, 2 ticket, 3
                                        // accommodation type, 4 offer 'code^name', 5 extra
                                        // charges, 6 accommodation code; part 7, the source id,
                                        // and part 8, the encoded key, are added below.
                                        // CheckRatesRQ takes the accommodation code as the third
                                        // part from the end, which is part 6 while exactly nine
                                        // parts exist.
                                        roomRate.RoomTypeCode = node.Attributes["code"].InnerText + "|" + room.Attributes["code"].InnerText + "|" + room.Attributes["ticket"].InnerText + "|" + accType + "|" + OfferID + "|" + supplinfo + "|" + h.Attributes["code"].InnerText;
                                        roomRate.RoomAmenities = _bAmenity;
                                        roomRate.OtherFacilities = strHotelDescription;

                                        #endregion TotalPrice

                                        #region Cancel Policy

                                        CancelPenaltiesType cPenalty = new CancelPenaltiesType();
                                        XmlNodeList cancellationPolicyList = node.SelectNodes("cancelPolicies/cancelPolicy");
                                        List<CommonCancelPolicy> CommonCancelPolicyList = new List<CommonCancelPolicy>();
                                        List<CancelPenaltyType> CancelPolicyList = new List<CancelPenaltyType>();
                                        if (cancellationPolicyList != null && cancellationPolicyList.Count > 0)
                                        {
                                            List<CancelPenaltyType> cancelPolicyBreakup = new List<CancelPenaltyType>();
                                            foreach (XmlNode ce in cancellationPolicyList)
                                            {
                                                CommonCancelPolicy commonCancel = new CommonCancelPolicy();
                                                // Unlike GetSearchRS, every board here builds its
                                                // own penalty list from its CancellationID.
                                                if (ce.Attributes["id"].InnerText == CancellationID)
                                                {
                                                    CancelPenaltyType cancelPolicy = new CancelPenaltyType();
                                                    cancelPolicy.AmountPercent = new AmountPercentType();
                                                    if (ce.Attributes["type"].InnerText == "1")
                                                    {
                                                        cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.Percent;
                                                        cancelPolicy.AmountPercent.Percent = Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", "."));
                                                        commonCancel.Amount = Math.Round(TotalAmount * Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", ".")) * ConversionRate / 100, 2);
                                                    }
                                                    else if (ce.Attributes["type"].InnerText == "2")
                                                    {
                                                        cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.FixedValue;
                                                        cancelPolicy.AmountPercent.Amount = Math.Round(Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", ".")) * ConversionRate, 2);
                                                        commonCancel.Amount = Math.Round(TotalAmount * ConversionRate, 2);
                                                    }
                                                    else if (ce.Attributes["type"].InnerText == "3")
                                                    {
                                                        cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                                        cancelPolicy.AmountPercent.NmbrOfNights = Convert.ToInt16(ce.Attributes["value"].InnerText.Split(',')[0].Trim());
                                                        commonCancel.Amount = Math.Round(TotalAmount * ConversionRate, 2);
                                                    }
                                                    string ReleaseDate = ce.Attributes["releaseDate"].InnerText.Substring(0, 4) + "-" + ce.Attributes["releaseDate"].InnerText.Substring(4, 2) + "-" + ce.Attributes["releaseDate"].InnerText.Substring(6, 2);
                                                    CancelPolicy.getCancelPolicyDeadLine(ref cancelPolicy, _searchRequest.Agent, Convert.ToDateTime(ReleaseDate), Convert.ToDateTime(ReleaseDate), traceid, HotelSource.Serhs.ToString(), ref cancelPolicyBreakup);
                                                    commonCancel.End = _searchRequest.Request.StayDateRange.Start.AddDays(-_searchRequest.Agent.PrePaymentDeadline);
                                                    commonCancel.Start = Convert.ToDateTime(ReleaseDate).AddDays(-_searchRequest.Agent.PrePaymentDeadline) > DateTime.Now.Date ? Convert.ToDateTime(ReleaseDate).AddDays(-_searchRequest.Agent.PrePaymentDeadline) : DateTime.Now.Date;
                                                    CommonCancelPolicyList.Add(commonCancel);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            CommonCancelPolicy commonCancel1 = new CommonCancelPolicy();
                                                        commonCancel1.Amount = Math.Round(TotalAmount * ConversionRate, 2);
                                                        commonCancel1.End = _searchRequest.Request.StayDateRange.Start;
                                                        commonCancel1.Start = DateTime.Now;
                                                        CommonCancelPolicyList.Add(commonCancel1);
                                            CancelPolicy.getDefaultCancelPolicy(ref cPenalty, _searchRequest.Request.StayDateRange.End);
                                        }


                                        // Same window rules as GetSearchRS: a non-zero penalty
                                        // already in force today makes the rate non-refundable.
                                        var CancelleationList = CommonCancelPolicyList.Where(o => o.Start.Date <= DateTime.Now.Date && o.Amount != 0).ToList();
                                        CommonCancelPolicyList = CommonCancelPolicyList.OrderBy(o => o.Start).ToList();
                                        List<string> DateList = new List<string>();
                                        for (int CanPolicy = 0; CanPolicy < CommonCancelPolicyList.Count(); CanPolicy++)
                                        {
                                            var DateKey = CommonCancelPolicyList[CanPolicy].Start.Date.ToString() + "_" + CommonCancelPolicyList[CanPolicy].End.Date.ToString();
                                            DateList.Add(DateKey);
                                        }
                                        DateList = DateList.Distinct().ToList();
                                        if (CancelleationList.Count == 0)
                                        {
                                            List<DateTime> RemoveDuplicate = CommonCancelPolicyList.OrderBy(i => i.Start).Select(o => o.Start).Distinct().ToList();
                                            if (RemoveDuplicate[0].Date > DateTime.Now.Date)
                                            {
                                                CancelPenaltyType penalty = new CancelPenaltyType();
                                                AmountPercentType amnt = new AmountPercentType();
                                                amnt.Amount = 0;
                                                amnt.BasisType = AmountPercentTypeBasisType.FixedValue;
                                                penalty.AmountPercent = amnt;
                                                penalty.Start = DateTime.Now.Date;
                                                penalty.End = RemoveDuplicate[0].Date.AddDays(-1);
                                                CancelPolicyList.Add(penalty);
                                            }
                                        }
                                        for (int i = 0; i < DateList.Count(); i++)
                                        {
                                            CancelPenaltyType penalty = new CancelPenaltyType();
                                            AmountPercentType amnt = new AmountPercentType();
                                            // Each distinct window takes the amount of the sorted
                                            // policy at the same index, not a sum of covering
                                            // policies.
                                            amnt.Amount = CommonCancelPolicyList[i].Amount;
                                            amnt.BasisType = AmountPercentTypeBasisType.FixedValue;
                                            penalty.AmountPercent = amnt;
                                            penalty.Start = Convert.ToDateTime(DateList[i].Split('_')[0]).Date;
                                            penalty.End = Convert.ToDateTime(DateList[i].Split('_')[1]).Date;
                                            CancelPolicyList.Add(penalty);
                                        }
                                        List<CancelPenaltyType> CancelPolicyList2 = new List<CancelPenaltyType>();
                                        // Adjacent windows are merged: one with the same amount as
                                        // the previous window extends the last kept window's End;
                                        // one with a new amount is kept if it spans more than one
                                        // day or is last, otherwise its Start moves to the next
                                        // window and it is dropped. Amounts 0, 50, 50 over
                                        // consecutive ranges yield two windows, the second ending
                                        // where the third ended.
                                        for (int i = 0; i < CancelPolicyList.Count; i++)
                                        {
                                            if (i == 0)
                                            {
                                                CancelPolicyList2.Add(CancelPolicyList[i]);
                                                continue;
                                            }
                                            if (CancelPolicyList[i].AmountPercent.Amount != CancelPolicyList[i-1].AmountPercent.Amount)
                                            {
                                                if(CancelPolicyList[i].Start.Date < CancelPolicyList[i].End.Date || i == CancelPolicyList.Count - 1)
                                                {
                                                    CancelPolicyList2.Add(CancelPolicyList[i]);
                                                }
                                                else
                                                {
                                                    CancelPolicyList[i + 1].Start = CancelPolicyList[i].Start;
                                                }

                                            }
                                            else
                                            {
                                                CancelPolicyList2[CancelPolicyList2.Count - 1].End = CancelPolicyList[i].End;
                                            }

                                        }
                                        CancelPolicyList.Clear();
                                        CancelPolicyList = CancelPolicyList2;

                                        // Date is the deadline encoded into the key: today for
                                        // non-refundable rates, otherwise the earliest penalty
                                        // start moved forward by PrePaymentDeadline, which gives
                                        // back the supplier release date unless that start had
                                        // been raised to today.
                                        DateTime Date = new DateTime();
                                        if (CancelleationList.Count() > 0)
                                        {
                                            roomRate.CnxPolicy = "Non Refundable";
                                            Date = DateTime.Now.Date;
                                        }


                                        else
                                        {
                                            List<DateTime> RemoveDuplicate = CommonCancelPolicyList.Select(o => o.Start).Distinct().ToList();
                                            Date = RemoveDuplicate[0];
                                            Date = Date.AddDays(_searchRequest.Agent.PrePaymentDeadline);
                                            roomRate.CnxPolicy = "Free CXL until " + RemoveDuplicate[0].ToString("dd/MM/yyyy");

                                        }

                                        // The key encodes the unconverted total, the price
                                        // element's currency and the deadline as
                                        // 'total|currency|yyyy-MM-dd'; CheckRatesRS decodes it and
                                        // compares the total with the rate-check price.
                                        string ReModelKey = "|" + EncryptInfo(Convert.ToString(roomRate.TotalPrice), HtlNode.Attributes["currencyCode"].Value, Date.Date);
                                        roomRate.RoomTypeCode = roomRate.RoomTypeCode + "|" + _response.SourceId.ToString() + ReModelKey;// encrypted Message
                                        // Conversion happens only after encoding, so the key keeps
                                        // the supplier-currency total.
                                        roomRate.TotalPrice = Math.Round(roomRate.TotalPrice * ConversionRate, 2);
                                        CancelPenaltiesType penalties = new CancelPenaltiesType();
                                        if (CancelPolicyList != null && CancelPolicyList.Count > 0)
                                        {
                                            // Zero-amount windows, including the free window, are
                                            // removed, so only chargeable periods are returned.
                                            CancelPolicyList = CancelPolicyList.Where(o => o.AmountPercent.Amount != 0).ToList();
                                            penalties.CancelPenalties = CancelPolicyList.ToArray();
                                        }
                                        else
                                            CancelPolicy.getDefaultCancelPolicy(ref penalties, _searchRequest.Request.StayDateRange.End);

                                        if (roomRate.CancelPolicies != null && roomRate.CancelPolicies.CancelPenalties.Length != 0)
                                            roomRate.CancelPolicies.CancelPenalties = penalties.CancelPenalties.ToArray();
                                        else
                                            roomRate.CancelPolicies = penalties;
                                        roomRates.Add(roomRate);


                                        #endregion

                                    }
                                }
                            }
                            _response.RoomTypes = roomRates.ToArray();
                            result = Common.Serialize(_response);
                        }
                    }
                }
                else
                {
                    result = pPriceRS;
                }
                #endregion
            }
            catch (System.Exception ex)
            {
                result = Core.Audit.SerializeError(ex.Message, traceid);
                Core.Audit.Add(traceid, EventType.RoomPrice.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
            return result;
        }

        /// <summary>
        /// Sends a pre-booking request for the chosen RoomTypeCode and returns a serialized
        /// CheckRatesRS. The raw reply is saved under a CheckRates_RS key for the trace id, where
        /// GetBookingRQ later finds the pre-booking code, so Book depends on this call succeeding
        /// first. Returns an empty string when credentials are missing or the supplier call fails.
        /// </summary>
        public string CheckRates(CheckRatesRQ CheckRatesRequest)
        {
            string BookResult = string.Empty;
            string CheckRatesResponse = string.Empty;
            traceid = CheckRatesRequest.TraceId;
            try
            {
                if (getCredentials(CheckRatesRequest.AgentSupplierMapping))
                {
                    string CheckRate = string.Empty;
                    try
                    {
                        CheckRate = CheckRatesRQ(CheckRatesRequest);
                        Core.Audit.SaveXml("Serhs/Booking/CheckRates_RQ_" + traceid, HideCredentials(CheckRate), "");
                    }
                    catch (System.Exception ex)
                    {
                        Core.Audit.Add(traceid, EventType.PreBook.ToString(), "error while generating book request: Exception - " + ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
                    }
                    if (GetSupplierRS(CheckRate, HotelActionURL, ref CheckRatesResponse))
                    {
                        try
                        {
                            Core.Audit.SaveXml("Serhs/Booking/CheckRates_RS_" + traceid, CheckRatesResponse, "");
                            BookResult = CheckRatesRS(CheckRatesResponse, CheckRatesRequest);
                            Core.Audit.Add(traceid, EventType.PreBook.ToString(), "successfully done supplier prebooking", string.Empty, HotelSource.Serhs.ToString(), true, HideCredentials(CheckRate), CheckRatesResponse, 0, 0);
                        }
                        catch (System.Exception ex)
                        {
                            Core.Audit.Add(traceid, EventType.PreBook.ToString(), "exception while parsing prebooking response: Exception - " + ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, HideCredentials(CheckRate), "", 0, 0);
                        }
                    }
                    else
                        Core.Audit.Add(traceid, EventType.PreBook.ToString(), "exception while supplier booking interation", string.Empty, HotelSource.Serhs.ToString(), false, HideCredentials(CheckRate), CheckRatesResponse, 0, 0);
                }
                else
                    Core.Audit.Add(traceid, EventType.PreBook.ToString(), "Credentials Not Found", string.Empty, HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
            catch (System.Exception ex)
            {
                // The outer catch still parses whatever reply text exists, so the caller receives
                // a serialized result, with status Fail when no accommodation element is present.
                BookResult = CheckRatesRS(CheckRatesResponse, CheckRatesRequest);
                Core.Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
            return BookResult;
        }

        /// <summary>
        /// Builds the ACCOMMODATION_BOOKING request by splitting RoomTypeCode on '|' (parts as laid
        /// out in GetRoomRS). Guest names, birth dates and documents are escaped with
        /// SecurityElement.Escape; the parts taken from RoomTypeCode are inserted as they are.
        /// </summary>
        private string CheckRatesRQ(CheckRatesRQ CheckRequest)
        {
            StringBuilder _requestBody = new StringBuilder();

            _requestBody.Append("<?xml version='1.0' encoding='utf-8'?>");
            _requestBody.Append("<request type='ACCOMMODATION_BOOKING' version='4.1' sessionId='" + traceid + "'> <client code='" + _userName + "' branch='" + _Branch + "' password ='" + _password + "'/>");
            // Accommodation code is the third part from the end, concept part 0, board part 1,
            // ticket part 2, and the offer the text before '^' in part 4; an empty part 4 sends an
            // empty offer.
            _requestBody.Append("<language code='ENG'/> <accommodation code='" + CheckRequest.Accommodation.RoomTypeCode.Split('|')[CheckRequest.Accommodation.RoomTypeCode.Split('|').Length - 3] + "' concept='" + CheckRequest.Accommodation.RoomTypeCode.Split('|')[0] + "' board ='" + CheckRequest.Accommodation.RoomTypeCode.Split('|')[1] + "' offer='" + CheckRequest.Accommodation.RoomTypeCode.Split('|')[4].Split('^')[0] + "' ticket='" + CheckRequest.Accommodation.RoomTypeCode.Split('|')[2] + "'/>");
            _requestBody.Append("<period start='" + CheckRequest.StayDateRange.Start.ToString("yyyyMMdd") + "' end='" + CheckRequest.StayDateRange.End.ToString("yyyyMMdd") + "'/>");

            _requestBody.Append("<rooms>");
            for (int i = 0; i <= CheckRequest.Rooms.Length - 1; i++)
            {
                // Every room uses the accommodation type from part 3 and lists its adults and
                // children; Adults must not be null, while Childs may be null or empty.
                _requestBody.Append("<room type='" + CheckRequest.Accommodation.RoomTypeCode.Split('|')[3] + "' adults='" + CheckRequest.Rooms[i].TotalAdult.ToString() + "' children='" + CheckRequest.Rooms[i].TotalChild.ToString() + "'>");
                for (int j = 0; j <= CheckRequest.Rooms[i].Adults.Length - 1; j++)
                {
                        _requestBody.Append("<adult name='" + SecurityElement.Escape(CheckRequest.Rooms[i].Adults[j].FirstName) + "' surname='" + SecurityElement.Escape(CheckRequest.Rooms[i].Adults[j].LastName) + "' dateOfBirth='" + SecurityElement.Escape(CheckRequest.Rooms[i].Adults[j].DOB) + "' documentType='0' document='" + SecurityElement.Escape(CheckRequest.Rooms[i].Adults[j].DocumentId) + "'/>"); //document is number
                }

                if (CheckRequest.Rooms[i].Childs != null && CheckRequest.Rooms[i].Childs.Length != 0)
                {
                    for (int k = 0; k <= CheckRequest.Rooms[i].Childs.Length - 1; k++)
                    {
                        _requestBody.Append("<child name='" + SecurityElement.Escape(CheckRequest.Rooms[i].Childs[k].FirstName) + "' surname='" + SecurityElement.Escape(CheckRequest.Rooms[i].Childs[k].LastName) + "' dateOfBirth='" + SecurityElement.Escape(CheckRequest.Rooms[i].Childs[k].DOB) + "' documentType='0' document='" + SecurityElement.Escape(CheckRequest.Rooms[i].Childs[k].DocumentId) + "'/>"); //document is number
                    }
                }
                _requestBody.Append("</room>");
            }
            _requestBody.Append("</rooms>");
            _requestBody.Append("</request>");
            return _requestBody.ToString();
        }

        /// <summary>
        /// Reads the pre-booking reply. Success needs a response/accommodation element; then the
        /// total is normalised and converted, the hotel contact block copied, penalty windows
        /// rebuilt as in GetRoomRS, the cached room list updated when the price moved, and extra
        /// charges, offer and remarks composed into ImportantInfo. Status stays 'Fail' without the
        /// accommodation element and becomes the exception message if a step outside the inner try
        /// blocks throws.
        /// </summary>
        private string CheckRatesRS(string PreBookingRS, CheckRatesRQ CheckRatesRequest)
        {
            string FinalResponse = string.Empty;

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(PreBookingRS);
                CheckRatesRS _preBookResponse = new CheckRatesRS();
                XmlNode errorNode = xmlDoc.SelectSingleNode("response/accommodation");
                _preBookResponse.TraceId = traceid;
                _preBookResponse.Status = "Fail";
                string TotalPrice = string.Empty;
                if (errorNode != null)
                {
                    try
                    {
                        decimal ConversionRate = CheckRatesRequest.CurrencyConversion.Where(x => x.FromCurrency == "EUR").FirstOrDefault().CurrentConversionFactor;
                        errorNode = xmlDoc.SelectSingleNode("response/amount_details");
                        if (errorNode != null)
                        {
                            // The total follows the same separator rules as search prices, so
                            // '1.234,56' becomes '1,234.56'. TotalPrice keeps this text for the
                            // later text comparison with the encoded search total. Without
                            // amount_details it stays empty, and the first penalty amount computed
                            // below throws, making Status the exception message.
                            TotalPrice = errorNode.SelectSingleNode("total_amount").InnerText;
                            if (TotalPrice.Contains(",") && !TotalPrice.Contains("."))
                            {
                                TotalPrice = TotalPrice.Replace(",", ".");
                            }
                            else if (TotalPrice.Contains(".") && !TotalPrice.Contains(","))
                            {
                                TotalPrice = TotalPrice.Replace(".", ",").Replace(",", ".");
                            }
                            else if (TotalPrice.Contains(".") && TotalPrice.Contains(","))
                            {
                                string[] arrDouble = TotalPrice.Split(',');
                                string d = arrDouble[0].Replace('.', ',') + "." + arrDouble[1];
                                TotalPrice = d;
                            }
                            _preBookResponse.TotalAmount = Convert.ToString(Math.Round(Convert.ToDecimal(TotalPrice) * ConversionRate, 2));
                        }
                        errorNode = xmlDoc.SelectSingleNode("response/remarks");
                        if (errorNode != null)
                        {
                            if (errorNode.SelectSingleNode("collects") != null)
                            {
                                // Only the first collect element is read.
                                errorNode = errorNode.SelectSingleNode("collects/collect");
                                if (errorNode != null)
                                {
                                    _preBookResponse.HotelAddress = new AddressType();
                                    if (errorNode.SelectSingleNode("address") != null)
                                    {
                                        _preBookResponse.HotelAddress.AddressLines = new string[1];
                                        _preBookResponse.HotelAddress.AddressLines[0] = errorNode.SelectSingleNode("address").InnerText;
                                    }
                                    if (errorNode.SelectSingleNode("zip_code") != null) _preBookResponse.HotelAddress.PostalCode = errorNode.SelectSingleNode("zip_code").InnerText;
                                    if (errorNode.SelectSingleNode("city") != null) _preBookResponse.HotelAddress.CityName = errorNode.SelectSingleNode("city").InnerText;
                                    if (errorNode.SelectSingleNode("province") != null) _preBookResponse.HotelAddress.Province = errorNode.SelectSingleNode("province").InnerText;
                                    if (errorNode.SelectSingleNode("country") != null) _preBookResponse.HotelAddress.Country = errorNode.SelectSingleNode("country").InnerText;
                                    if (errorNode.SelectSingleNode("phone") != null) _preBookResponse.PhoneNo = errorNode.SelectSingleNode("phone").InnerText;
                                    if (errorNode.SelectSingleNode("hours") != null) _preBookResponse.Timings = errorNode.SelectSingleNode("hours").InnerText;
                                }
                            }
                        }

                        XmlNodeList cancellationPolicyList = xmlDoc.SelectNodes("response/cancelPolicies/cancelPolicy");
                        List<CommonCancelPolicy> CommonCancelPolicyList = new List<CommonCancelPolicy>();
                        List<CancelPenaltyType> CancelPolicyList = new List<CancelPenaltyType>();
                        if (cancellationPolicyList != null && cancellationPolicyList.Count > 0)
                        {
                            List<CancelPenaltyType> cancelPolicyBreakup = new List<CancelPenaltyType>();
                            foreach (XmlNode ce in cancellationPolicyList)
                            {
                                CommonCancelPolicy commonCancel = new CommonCancelPolicy();
                                CancelPenaltyType cancelPolicy = new CancelPenaltyType();
                                cancelPolicy.AmountPercent = new AmountPercentType();
                                // Same type rules as the search parse, but every policy in the
                                // reply applies, with no id match.
                                if (ce.Attributes["type"].InnerText == "1")
                                {
                                    cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.Percent;
                                    cancelPolicy.AmountPercent.Percent = Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", "."));
                                    commonCancel.Amount = Math.Round(Convert.ToDecimal(TotalPrice) * Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", ".")) * ConversionRate / 100, 2);

                                }
                                else if (ce.Attributes["type"].InnerText == "2")
                                {
                                    cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.FixedValue;
                                    cancelPolicy.AmountPercent.Amount = Math.Round(Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", ".")) * ConversionRate, 2);
                                    commonCancel.Amount = Math.Round(Convert.ToDecimal(TotalPrice) * ConversionRate, 2);
                                }
                                else if (ce.Attributes["type"].InnerText == "3")
                                {
                                    cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                    cancelPolicy.AmountPercent.NmbrOfNights = Convert.ToInt16(ce.Attributes["value"].InnerText.Split(',')[0].Trim());
                                    commonCancel.Amount = Math.Round(Convert.ToDecimal(TotalPrice) * ConversionRate, 2);
                                }
                                string ReleaseDate = ce.Attributes["releaseDate"].InnerText.Substring(0, 4) + "-" + ce.Attributes["releaseDate"].InnerText.Substring(4, 2) + "-" + ce.Attributes["releaseDate"].InnerText.Substring(6, 2);
                                commonCancel.End = CheckRatesRequest.StayDateRange.Start.AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline);
                                commonCancel.Start = Convert.ToDateTime(ReleaseDate).AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline) > DateTime.Now.Date ? Convert.ToDateTime(ReleaseDate).AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline) : DateTime.Now.Date;
                                CommonCancelPolicyList.Add(commonCancel);
                            }
                        }
                        else
                        {
                            // Without policies the whole converted total applies from now, which
                            // makes the rate non-refundable.
                            CommonCancelPolicy commonCancel = new CommonCancelPolicy();
                            commonCancel.Amount = Math.Round(Convert.ToDecimal(TotalPrice) * ConversionRate, 2);
                            commonCancel.End = CheckRatesRequest.StayDateRange.Start;
                            commonCancel.Start = DateTime.Now;
                            CommonCancelPolicyList.Add(commonCancel);

                        }
                        // Window building and merging from here on follow GetRoomRS step for step,
                        // with amounts taken from the sorted policy at each index.
                        var CancelleationList = CommonCancelPolicyList.Where(o => o.Start.Date <= DateTime.Now.Date && o.Amount != 0).ToList();
                        CommonCancelPolicyList = CommonCancelPolicyList.OrderBy(o => o.Start).ToList();
                        List<string> DateList = new List<string>();
                        for (int CanPolicy = 0; CanPolicy < CommonCancelPolicyList.Count(); CanPolicy++)
                        {
                            var Date = CommonCancelPolicyList[CanPolicy].Start.Date.ToString() + "_" + CommonCancelPolicyList[CanPolicy].End.Date.ToString();
                            DateList.Add(Date);
                        }
                        DateList = DateList.Distinct().ToList();
                        if (CancelleationList.Count == 0)
                        {
                            List<DateTime> RemoveDuplicate = CommonCancelPolicyList.OrderBy(i => i.Start).Select(o => o.Start).Distinct().ToList();
                            if (RemoveDuplicate[0].Date > DateTime.Now.Date)
                            {
                                CancelPenaltyType penalty = new CancelPenaltyType();
                                AmountPercentType amnt = new AmountPercentType();
                                amnt.Amount = 0;
                                amnt.BasisType = AmountPercentTypeBasisType.FixedValue;
                                penalty.AmountPercent = amnt;
                                penalty.Start = DateTime.Now.Date;
                                penalty.End = RemoveDuplicate[0].Date.AddDays(-1);
                                CancelPolicyList.Add(penalty);
                            }
                        }
                        for (int i = 0; i < DateList.Count(); i++)
                        {
                            CancelPenaltyType penalty = new CancelPenaltyType();
                            AmountPercentType amnt = new AmountPercentType();
                            amnt.Amount = CommonCancelPolicyList[i].Amount;
                            amnt.BasisType = AmountPercentTypeBasisType.FixedValue;
                            penalty.AmountPercent = amnt;
                            penalty.Start = Convert.ToDateTime(DateList[i].Split('_')[0]).Date;
                            penalty.End = Convert.ToDateTime(DateList[i].Split('_')[1]).Date;
                            CancelPolicyList.Add(penalty);
                        }
                        List<CancelPenaltyType> CancelPolicyList2 = new List<CancelPenaltyType>();
                        for (int i = 0; i < CancelPolicyList.Count; i++)
                        {
                            if (i == 0)
                            {
                                CancelPolicyList2.Add(CancelPolicyList[i]);
                                continue;
                            }
                            if (CancelPolicyList[i].AmountPercent.Amount != CancelPolicyList[i - 1].AmountPercent.Amount)
                            {
                                if (CancelPolicyList[i].Start.Date < CancelPolicyList[i].End.Date || i == CancelPolicyList.Count - 1)
                                {
                                    CancelPolicyList2.Add(CancelPolicyList[i]);
                                }
                                else
                                {
                                    CancelPolicyList[i + 1].Start = CancelPolicyList[i].Start;
                                }
                            }
                            else
                            {
                                CancelPolicyList2[CancelPolicyList2.Count - 1].End = CancelPolicyList[i].End;
                            }
                        }
                        CancelPolicyList.Clear();
                        CancelPolicyList = CancelPolicyList2;

                        CancelPenaltiesType penalties = new CancelPenaltiesType();
                        // With no windows CancelPolicies is left unset; when every window is zero
                        // it gets an empty array.
                        if (CancelPolicyList != null && CancelPolicyList.Count > 0)
                        {
                            CancelPolicyList = CancelPolicyList.Where(o => o.AmountPercent.Amount != 0).ToList();
                            penalties.CancelPenalties = CancelPolicyList.ToArray();
                            _preBookResponse.CancelPolicies = penalties;
                        }
                        try
                        {
                            // Reloads the room list saved by Price and looks for the room with the
                            // exact same RoomTypeCode. If the search total, field 0 of the decoded
                            // last part, differs as text from the new total, that room's price
                            // becomes the new converted amount, and the list is saved back without
                            // its utf-16 declaration. A missing cache throws and is only logged.
                            string PriceRS = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Serhs.ToString(), "");
                            HotelRoomRS oldSerObject = Common.Deserialize<HotelRoomRS>(PriceRS);
                            for (int k = 0; k < oldSerObject.RoomTypes.Count(); k++)
                            {
                                if (CheckRatesRequest.Accommodation.RoomTypeCode == oldSerObject.RoomTypes[k].RoomTypeCode)
                                {
                                    if (TotalPrice != EncryptDecryptData.Decode(CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length - 1]).Split('|')[0])
                                    {
                                        oldSerObject.RoomTypes[k].TotalPrice = Convert.ToDecimal(_preBookResponse.TotalAmount);

                                    }
                                    break;
                                }
                            }
                            Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Serhs.ToString(), Common.Serialize(oldSerObject).Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", ""), "");
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
                        }
                        try
                        {
                            // Part 5 holds the ';'-separated extra charges; each adds its name,
                            // its type unless the name contains 'city tax', ' and price is ' with
                            // the amount at index 8 when a start value exists, and a '<br/>'.
                            if (CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[5] != "")
                            {

                                for (int i = 0; i <= CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[5].Split(';').Length - 1; i++)
                                {
                                    _preBookResponse.ImportantInfo += CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[i].Split('*')[1];

                                    if (!CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[i].Split('*')[1].ToLower().Contains("city tax")) _preBookResponse.ImportantInfo = _preBookResponse.ImportantInfo + " " + CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[i].Split('*')[3];
                                    for (int j = 0; j <= CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[i].Split('*')[4].Split(';').Length - 1; j++)
                                    {
                                        if (CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[i].Split('*')[4] != "") _preBookResponse.ImportantInfo = _preBookResponse.ImportantInfo + " and price is " + CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[i].Split('*')[8].Replace(",", ".");

                                    }
                                    _preBookResponse.ImportantInfo += "<br/>";
                                }


                            }

                        }
                        catch (System.Exception ex)
                        {
                            Core.Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
                        }
                        try
                        {
                            // The offer name after '^' in part 4 and the customer remarks are
                            // appended as bold-labelled lines.
                            if (!string.IsNullOrEmpty(CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[4])) _preBookResponse.ImportantInfo = _preBookResponse.ImportantInfo + "<b>Offer:</b>" + CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[4].Split('^')[1] + "<br/><br/>";
                            if (!string.IsNullOrEmpty(CheckRatesRequest.Remarks)) _preBookResponse.ImportantInfo = _preBookResponse.ImportantInfo + "<b>Customer Remarks:</b>" + CheckRatesRequest.Remarks + "<br/><br/>";
                        }
                        catch (System.Exception ex)
                        {
                            Core.Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
                        }

                        // Reached only when every step outside the inner try blocks completed;
                        // failures inside those blocks are logged without stopping it.
                        _preBookResponse.Status = "Success";
                    }
                    catch (System.Exception ex)
                    {
                        _preBookResponse.Status = ex.Message;
                        Core.Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
                    }
                }
                FinalResponse = Common.Serialize(_preBookResponse);
            }
            catch (System.Exception ex)
            {
                FinalResponse = ex.Message;
                Core.Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
            return FinalResponse;
        }
        #endregion

        #region Book
        /// <summary>
        /// Confirms the pre-booking made by CheckRates and returns a serialized HotelBookRS. The
        /// request is posted only when it was built, the IsBookingLive app setting equals '1' and
        /// the call succeeds; otherwise the failure is logged and an empty string returned. The
        /// supplier reply is saved afterwards even when empty.
        /// </summary>
        public string Book(HotelBookRQ BookRequest)
        {
            string BookResult = string.Empty;
            string BookRS = string.Empty;
            traceid = BookRequest.TraceId;
            bool status = false;
            if (getCredentials(BookRequest.AgentSupplierMapping))
            {
                string Request = string.Empty;
                try
                {
                    Request = GetBookingRQ(BookRequest);//createRequest
                    Core.Audit.SaveXml("Serhs/Booking/RQ_" + traceid, HideCredentials(Request), "");
                }
                catch (Exception ex)
                {
                    Core.Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Serhs Book:- error while generating book request: Exception- " + ex.Message, "", "", false);
                }
                // With IsBookingLive unset or different from '1' no request is sent, and the else
                // branch logs a failed interaction.
                if (Request != string.Empty && ConfigurationManager.AppSettings["IsBookingLive"] == "1" && GetSupplierRS(Request, HotelActionURL, ref BookRS))
                {
                    try
                    {
                        BookResult = GetBookingRS(BookRS, BookRequest, ref status);
                        Audit.Add(traceid, EventType.Book.ToString(), "successfull supplier interation", string.Empty, HotelSource.Serhs.ToString(), true, HideCredentials(Request), BookRS, 0, 0);
                        // The booking record stores the status flag as text; GetBookingRS sets it
                        // true only when parsing fully succeeded.
                        Audit.InsertBookingDetail(BookRequest.FileBookingId, BookRequest.TraceId, "Serhs", BookRequest.Agent.UserName, status.ToString(), HideCredentials(Request), BookRS, Common.Serialize(BookRequest), BookResult, "Serhs");
                    }
                    catch (System.Exception ex)
                    {
                        Core.Audit.Add(traceid, EventType.Book.ToString(), "exception while parsing response: Exception- " + ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, HideCredentials(Request), "", 0, 0);
                        Core.Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while parsing booking response: Exception - " + ex.Message, ex.ToString()+" | Request:-"+ HideCredentials(Request), HotelSource.Serhs.ToString(), false);
                    }
                }
                else
                {
                    Core.Audit.Add(traceid, EventType.Book.ToString(), "exception while supplier booking interation", string.Empty, HotelSource.Serhs.ToString(), false, HideCredentials(Request), BookRS, 0, 0);
                    Core.Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while supplier booking interation", "Request:-" + HideCredentials(Request) + " Response:-" + BookRS, HotelSource.Serhs.ToString(), false);
                }
                // Saved after both branches, so an empty or error reply is stored as well.
                Core.Audit.SaveXml("Serhs/Booking/RS_" + traceid, BookRS, "");
            }
            else
                Core.Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Credentials Not Found", "", HotelSource.Serhs.ToString(), false);
            return BookResult;

        }

        private string GetBookingRS(string BookingRS, HotelBookRQ BookingRQ, ref bool status)
        {
            string BookResult = string.Empty;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                if (!string.IsNullOrEmpty(BookingRS)) xmlDoc.LoadXml(BookingRS);
                HotelBookRS BookResponse = new HotelBookRS();
                XmlNode errorNode = xmlDoc.SelectSingleNode("response");
                BookResponse.FileBookingId = BookingRQ.FileBookingId;
                BookResponse.Status = "Fail";
                if (errorNode != null)
                {
                    try
                    {
                        BookResponse.SupplierRef = errorNode.SelectSingleNode("bookings/booking/@code").Value;

                        errorNode = xmlDoc.SelectSingleNode("response/remarks");
                        if (errorNode != null)
                        {
                            if (errorNode.SelectSingleNode("collects") != null)
                            {
                                errorNode = errorNode.SelectSingleNode("collects/collect");
                                if (errorNode != null)
                                {
                                    BookResponse.HotelAddress = new AddressType();
                                    if (errorNode.SelectSingleNode("address") != null)
                                    {
                                        BookResponse.HotelAddress.AddressLines = new string[1];
                                        BookResponse.HotelAddress.AddressLines[0] = errorNode.SelectSingleNode("address").InnerText;
                                    }
                                    if (errorNode.SelectSingleNode("zip_code") != null) BookResponse.HotelAddress.PostalCode = errorNode.SelectSingleNode("zip_code").InnerText;
                                    if (errorNode.SelectSingleNode("city") != null) BookResponse.HotelAddress.CityName = errorNode.SelectSingleNode("city").InnerText;
                                    if (errorNode.SelectSingleNode("province") != null) BookResponse.HotelAddress.Province = errorNode.SelectSingleNode("province").InnerText;
                                    if (errorNode.SelectSingleNode("country") != null) BookResponse.HotelAddress.Country = errorNode.SelectSingleNode("country").InnerText;
                                    if (errorNode.SelectSingleNode("phone") != null) BookResponse.PhoneNo = errorNode.SelectSingleNode("phone").InnerText;
                                    if (errorNode.SelectSingleNode("hours") != null) BookResponse.Timings = errorNode.SelectSingleNode("hours").InnerText;
                                }
                            }
                        }
                        CancelPenaltiesType cPenalty = new CancelPenaltiesType();
                        XmlNodeList cancellationPolicyList = xmlDoc.SelectNodes("response/cancelPolicies/cancelPolicy");
                        decimal ConversionRate = BookingRQ.CurrencyConversion.Where(x => x.FromCurrency == "EUR").FirstOrDefault().CurrentConversionFactor;
                        if (cancellationPolicyList != null && cancellationPolicyList.Count > 0)
                        {
                            int i = 0;
                            List<CancelPenaltyType> cancellationPenaltyList=new List<CancelPenaltyType>();
                            foreach (XmlNode ce in cancellationPolicyList)
                            {
                                CancelPenaltyType cancelPolicy = new CancelPenaltyType();
                                cancelPolicy.AmountPercent = new AmountPercentType();
                                if (ce.Attributes["type"].InnerText == "1")
                                {
                                    cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.Percent;
                                    cancelPolicy.AmountPercent.Percent = Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", "."));
                                }
                                else if (ce.Attributes["type"].InnerText == "2")
                                {
                                    cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.FixedValue;
                                    cancelPolicy.AmountPercent.Amount = Math.Round(Convert.ToDecimal(ce.Attributes["value"].InnerText.Replace(",", ".")) * ConversionRate, 2);
                                }
                                else if (ce.Attributes["type"].InnerText == "3")
                                {
                                    cancelPolicy.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                    cancelPolicy.AmountPercent.NmbrOfNights = Convert.ToInt16(ce.Attributes["value"].InnerText.Split(',')[0].Trim());
                                }

                                DateTime endDate = BookingRQ.StayDateRange.Start;
                                // Each policy ends the day before the next policy's release date
                                // and the last one ends at check-in; three policies released on
                                // days R1, R2, R3 cover R1 to R2-1, R2 to R3-1 and R3 to the stay
                                // start. With a single policy the stay start is passed directly.
                                if (cancellationPolicyList.Count > 0 && i != cancellationPolicyList.Count - 1)
                                    endDate = Convert.ToDateTime(cancellationPolicyList[i + 1].SelectSingleNode("@releaseDate").InnerText.Substring(0, 4) + "-" + cancellationPolicyList[i + 1].SelectSingleNode("@releaseDate").InnerText.Substring(4, 2) + "-" + cancellationPolicyList[i + 1].SelectSingleNode("@releaseDate").InnerText.Substring(6, 2)).AddDays(-1);
                                string ReleaseDate = ce.Attributes["releaseDate"].InnerText.Substring(0, 4) + "-" + ce.Attributes["releaseDate"].InnerText.Substring(4, 2) + "-" + ce.Attributes["releaseDate"].InnerText.Substring(6, 2);
                                HotelBookingEngine.CancelPolicy.getCancelPolicyDeadLine(ref cancelPolicy, BookingRQ.Agent, Convert.ToDateTime(ReleaseDate),
                                    cancellationPolicyList.Count == 1 ? BookingRQ.StayDateRange.Start : endDate, traceid, HotelSource.Serhs.ToString(),ref cancellationPenaltyList);
                                i++;
                            }
                            // Penalties come from the list filled by getCancelPolicyDeadLine
                            // across all iterations.
                            cPenalty.CancelPenalties = cancellationPenaltyList.ToArray();
                        }
                        else
                            CancelPolicy.getDefaultCancelPolicy(ref cPenalty, BookingRQ.StayDateRange.End);
                        BookResponse.CancelPolicies = cPenalty;

                        try
                        {
                            // Same ImportantInfo composition as CheckRatesRS, so the booking shows
                            // the same extra-charge lines.
                            if (BookingRQ.Accommodation.RoomTypeCode.Split('|')[5] != "")
                            {
                                for (int s = 0; s <= BookingRQ.Accommodation.RoomTypeCode.Split('|')[5].Split(';').Length - 1; s++)
                                {
                                    BookResponse.ImportantInfo += BookingRQ.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[s].Split('*')[1];
                                    if (!BookingRQ.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[s].Split('*')[1].ToLower().Contains("city tax")) BookResponse.ImportantInfo = BookResponse.ImportantInfo + " " + BookingRQ.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[s].Split('*')[3];
                                    for (int f = 0; f <= BookingRQ.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[s].Split('*')[4].Split(';').Length - 1; f++)
                                    {
                                        if (BookingRQ.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[s].Split('*')[4] != "") BookResponse.ImportantInfo = BookResponse.ImportantInfo + " and price is " + BookingRQ.Accommodation.RoomTypeCode.Split('|')[5].Split(';')[s].Split('*')[8].Replace(",", ".");

                                    }
                                    BookResponse.ImportantInfo += "<br/>";
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false);
                        }
                        try
                        {
                            if (!string.IsNullOrEmpty(BookingRQ.Accommodation.RoomTypeCode.Split('|')[4])) BookResponse.ImportantInfo = BookResponse.ImportantInfo + "<b>Offer:</b>" + BookingRQ.Accommodation.RoomTypeCode.Split('|')[4].Split('^')[1] + "<br/><br/>";
                            if (!string.IsNullOrEmpty(BookingRQ.Remarks)) BookResponse.ImportantInfo = BookResponse.ImportantInfo + "<b>Customer Remarks:</b>" + BookingRQ.Remarks + "<br/><br/>";
                        }
                        catch (System.Exception ex)
                        {
                            Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false);
                        }
                        // The flag and 'Success' are set together, only after the reference,
                        // contact block and penalties were parsed.
                        status = true;
                        BookResponse.Status = "Success";

                    }
                    catch (System.Exception ex)
                    {
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false);
                    }
                }
                BookResult = Common.Serialize(BookResponse);
            }
            catch (System.Exception ex)
            {
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false);
            }
            return BookResult;
        }

        /// <summary>
        /// Builds the CONFIRM request. It needs the CheckRates reply cached for this trace id;
        /// without it, or without a preBooking element, LoadXml or the index throws and Book logs
        /// that the request could not be built. The first adult of the first room is sent as the
        /// customer.
        /// </summary>
        private string GetBookingRQ(HotelBookRQ BookRequest)
        {
            XmlDocument _data = new XmlDocument();
            _data.LoadXml(Audit.FetchHotelXml("Serhs/Booking/CheckRates_RS_" + traceid, ""));
            StringBuilder _requestBody = new StringBuilder();

            _requestBody.Append("<?xml version='1.0' encoding='utf-8'?>");
            _requestBody.Append("<request type='CONFIRM' version='4.1' sessionId='" + traceid + "'> <client code='" + _userName + "' branch='" + _Branch + "' password ='" + _password + "'/>");
            _requestBody.Append("<language code='ENG'/>");
            // Agent name and e-mail are fixed values, not taken from the booking.
            _requestBody.Append("<agent name='NorriRex' email='support@travelagency.example'/>");

            // Customer values are escaped; the remarks text is placed between single quote
            // characters inside the remarks element.
            _requestBody.Append("<customer name='" + SecurityElement.Escape(BookRequest.Rooms[0].Adults[0].FirstName) + "' surname='" + SecurityElement.Escape(BookRequest.Rooms[0].Adults[0].LastName) + "'>"); _requestBody.Append("<address>" + SecurityElement.Escape(BookRequest.CustomerAddress.AddressLines[0]) + "</address>"); _requestBody.Append("<city name='" + SecurityElement.Escape(BookRequest.CustomerAddress.CityName) + "' zipCode='" + SecurityElement.Escape(BookRequest.CustomerAddress.PostalCode) + "'/>"); _requestBody.Append("<country name='" + SecurityElement.Escape(BookRequest.CustomerAddress.Country) + "'/>"); _requestBody.Append("<document type='0' code='" + SecurityElement.Escape(BookRequest.Rooms[0].Adults[0].DocumentId) + "'/>"); _requestBody.Append("<contactInfo email='" + SecurityElement.Escape(BookRequest.EmailId) + "' mobilePhone='" + SecurityElement.Escape(BookRequest.MobileNo) + "'/>"); _requestBody.Append("<remarks>'" + SecurityElement.Escape(BookRequest.Remarks) + "'</remarks>"); _requestBody.Append("</customer>"); _requestBody.Append("<preBookings>");
            // References the code of the first preBooking element in the cached rate-check reply,
            // with FileBookingId as clientReference.
            _requestBody.Append("<preBooking confirmed='1' type='A' code='" + _data.GetElementsByTagName("preBooking")[0].Attributes["code"].InnerText + "' clientReference='" + SecurityElement.Escape(BookRequest.FileBookingId) + "'/>");
            _requestBody.Append("</preBookings>");
            _requestBody.Append("</request>");
            return _requestBody.ToString();

        }
        #endregion

        #region Cancel

        /// <summary>
        /// Sends a CANCEL request for CancelRequest.SupplierRef and returns a serialized
        /// HotelCancelRQRS with the cancel code and status. The status is the booking's cancelled
        /// attribute with 'yes' replaced by 'Success', so any other value passes through unchanged.
        /// Returns an empty string when credentials are missing, the call fails or parsing throws,
        /// and the exception message when an outer step throws.
        /// </summary>
        public string CancelBookingRQRS(HotelCancelRQRS CancelRequest)
        {
            string cancelRS = string.Empty, response = string.Empty;
            traceid = CancelRequest.TraceId;
            try
            {
                if (getCredentials(CancelRequest.AgentSupplierMapping))
                {
                    StringBuilder _requestBody = new StringBuilder();
                    _requestBody.Append("<?xml version='1.0' encoding='utf-8'?>");
                    _requestBody.Append("<request type='CANCEL' version='4.1' sessionId='"+traceid+"'> ");
                    _requestBody.Append("<client code='" + _userName + "' branch='" + _Branch + "' password='" + _password + "'/>");
                    _requestBody.Append("<language code='ENG'/>");

                    // Agent contact, client reference and remarks are fixed values.
                    _requestBody.Append("<agentInfo name='NorriRex' email='support@travelagency.example' phone='+440000000000'/>");
                    _requestBody.Append("<booking code='" + CancelRequest.SupplierRef + "' confirmed='1' clientReference='NorriRex'/>");
                    _requestBody.Append("<remarks>Live Booking</remarks>");
                    _requestBody.Append("</request>");
                    Core.Audit.SaveXml("Serhs/Cancel/RQ_" + traceid, HideCredentials(_requestBody.ToString()), "");
                    if (GetSupplierRS(_requestBody.ToString(), HotelActionURL, ref cancelRS))
                    {
                        try
                        {
                            Core.Audit.SaveXml("Serhs/Cancel/RS_" + traceid, cancelRS, "");
                            XmlDocument _xmlDoc = new XmlDocument();
                            _xmlDoc.LoadXml(cancelRS);
                            HotelCancelRQRS _res = new HotelCancelRQRS();
                            XmlNode node = _xmlDoc.SelectSingleNode("response");
                            if (node != null)
                            {
                                _res.CancelId = node.SelectSingleNode("cancel/@code").Value;
                                _res.CancelStatus = node.SelectSingleNode("booking/@cancelled").Value.Replace("yes", "Success");
                            }
                            response = Common.Serialize(_res);
                        }
                        catch (System.Exception ex)
                        {
                            Core.Audit.Add(traceid, EventType.CancelBooking.ToString(), ex.Message, ex.ToString(), HotelSource.Serhs.ToString(), false, "", "", 0, 0);
                        }
                    }
                }
                else
                    Core.Audit.Add(traceid, EventType.CancelBooking.ToString(), "Credentials Not Found", "", HotelSource.Serhs.ToString(), false, "", "", 0, 0);
            }
            catch (System.Exception ex)
            {
                response = ex.Message;
            }
            return response;
        }

        #endregion
        #endregion

        #region CommonFunctions
        /// <summary>
        /// Posts the XML as UTF-8 to the given URL and writes the reply into pSearchRS. Returns
        /// false when the reply contains the text '0009 - ' or when any exception occurs; in the
        /// exception case pSearchRS holds a serialized error instead of supplier XML, which callers
        /// still log or save.
        /// </summary>
        private bool GetSupplierRS(string pRequest, string HotelActionURL, ref string pSearchRS)
        {
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(new Uri(HotelActionURL));
                webRequest.ContentType = "text/xml; charset=utf-8";
                webRequest.Method = "POST";
                webRequest.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, q=0,deflate,sdch");
                var bytes = Encoding.UTF8.GetBytes(pRequest);
                using (var requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Close();
                }
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    StreamReader streamReader;
                    // Gzip is detected from the Content-Encoding header, compared in lower case;
                    // any other reply is read as it comes.
                    if (response.Headers.Get("Content-Encoding") != null && response.Headers.Get("Content-Encoding").ToLower() == "gzip")
                        streamReader = new StreamReader(new GZipStream(response.GetResponseStream(), CompressionMode.Decompress));
                    else streamReader = new StreamReader(response.GetResponseStream());
                    // Only these two exact XML declarations are stripped, which lets replies be
                    // wrapped in HotelResults or concatenated into one document; declarations
                    // written any other way are left in place.
                    pSearchRS = streamReader.ReadToEnd().Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>", "");
                    if (pSearchRS.Contains("0009 - "))
                        return false;
                }
            }
            catch (System.Exception ex)
            {
                pSearchRS = Audit.SerializeError(ex.Message, traceid);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads username, password and branch into the fields through the shared credential helper
        /// with 'SER' as the supplier key; callers stop when it returns false.
        /// </summary>
        private bool getCredentials(List<AgentSupplierMapping> AgentSupplierMapping)
        {
            return HotelBookingEngine.Credentials.getCredentials(AgentSupplierMapping, ref _userName, ref _password, ref _Branch, traceid, "SER", true);
        }

        /// <summary>
        /// Masks the password only where it stands in single quotes, as the request builders write
        /// it; password='abc' becomes password='****'. Empty input or an empty password returns the
        /// text unchanged.
        /// </summary>
        private string HideCredentials(string xml)
        {
            if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(_password))
                return xml;
            return xml.Replace("'" + _password + "'", "'****'");
        }

        /// <summary>
        /// Encodes 'total|currency|date', using the first policy's release date as yyyy-MM-dd, or
        /// today when no policies are given.
        /// </summary>
        private string GetInfo(string total, string currency, XmlNodeList Cancelpolicy)
        {
            string Encode = string.Empty;
            Encode = total + "|" + currency;
            if (Cancelpolicy != null && Cancelpolicy.Count > 0)
                Encode = Encode + "|" + Convert.ToDateTime(Cancelpolicy[0].Attributes["releaseDate"].InnerText.Substring(0, 4) + "-" + Cancelpolicy[0].Attributes["releaseDate"].InnerText.Substring(4, 2) + "-" + Cancelpolicy[0].Attributes["releaseDate"].InnerText.Substring(6, 2)).ToString("yyyy-MM-dd");
            else Encode = Encode + "|" + DateTime.Now.ToString("yyyy-MM-dd");
            return EncryptDecryptData.Encode(Encode);
        }

        /// <summary>
        /// Same 'total|currency|yyyy-MM-dd' layout with an explicit date; GetRoomRS appends the
        /// result to RoomTypeCode, and CheckRatesRS decodes it and reads field 0 as the search-time
        /// total.
        /// </summary>
        private string EncryptInfo(string total, string currency, DateTime dateTime)
        {
            string Encode = string.Empty;
            Encode = total + "|" + currency + "|" + dateTime.ToString("yyyy-MM-dd");
            return EncryptDecryptData.Encode(Encode);
        }
        #endregion
    }
}
