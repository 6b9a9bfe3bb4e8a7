/*
 * Plain data types for hotel search, room pricing, rate check, booking and cancellation requests
 * and responses. The command-line entry point reads the request types from XML files with
 * XmlSerializer and writes the search response back as XML. Public property names therefore become
 * element names, and an element missing from a file leaves its property null, zero or default.
 * Helpers elsewhere read agent, mapping and static hotel data from these types and fill the
 * response types in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;

namespace HotelBookingEngine
{
    /// <summary>
    /// Input for both Search and Price. The mappings supply supplier credentials, and Agent
    /// supplies the prepayment deadline used for cancel windows.
    /// </summary>
    public class HotelSearchRQ
    {
        public string TraceId { get; set; }
        public string EchoToken { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public Request Request { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public Agent Agent { get; set; }
        /// <summary>
        /// Excluded from XML, so after deserializing it stays null until code assigns it.
        /// GetCommonHotelInfo returns early on a null set, while GetHotelData would throw.
        /// </summary>
        [XmlIgnore]
        public DataSet dsHotelData { get; set; }
    }

    public class Request
    {
        /// <summary>
        /// Holds city identifiers for the search, including the Serhs-specific codes. Its city and
        /// country names also fill gaps in a room response.
        /// </summary>
        public HotelCity HotelCity { get; set; }
        public StayDateRange StayDateRange { get; set; }
        /// <summary>
        /// One entry per requested room, each listing its guest counts.
        /// </summary>
        public RoomStayCandidatesType[] Rooms { get; set; }
        public string MealType { get; set; }
    }

    public class HotelCity
    {
        public string GTCityId { get; set; }
        public string CityName { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string SerhsTourismCode { get; set; }
        public string SerhsTourismHC { get; set; }
    }

    public class StayDateRange
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class RoomStayCandidatesType
    {
        public List<GuestCount> GuestCounts { get; set; }
    }

    public class GuestCount
    {
        public string PaxCode { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Age is kept as text. Count is how many guests this single entry stands for.
        /// </summary>
        public string Age { get; set; }
    }

    public class GeneralInfo
    {
        public string ClientNationality { get; set; }
    }

    /// <summary>
    /// One supplier login per entry. getCredentials takes the first entry whose SupplierCode
    /// matches, so later duplicates are ignored.
    /// </summary>
    public class AgentSupplierMapping
    {
        public string SupplierCode { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Branch { get; set; }
    }

    public class Agent
    {
        public string UserName { get; set; }
        /// <summary>
        /// Whole days subtracted from a penalty window's start and end. Zero leaves the dates
        /// unchanged, and a negative value pushes them later.
        /// </summary>
        public int PrePaymentDeadline { get; set; }
    }

    public class CurrencyConversion
    {
        public string FromCurrency { get; set; }
        public decimal CurrentConversionFactor { get; set; }
    }

    /// <summary>
    /// Program creates this with an empty stay list and an empty filter before Search fills it by
    /// reference.
    /// </summary>
    public class HotelSearchRS
    {
        public List<HotelStay> HotelStays { get; set; }
        public Filter Filter { get; set; }
    }

    public class Filter
    {
        /// <summary>
        /// Comma-separated distinct star ratings gathered as hotel info is filled, such as "4,3".
        /// It stays null until the first rating is added.
        /// </summary>
        public string HotelRating { get; set; }
        public string Meals { get; set; }
    }

    public class HotelStay
    {
        public int SourceId { get; set; }
        public BasicPropertyInfoType BasicPropertyInfo { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public class BasicPropertyInfoType
    {
        /// <summary>
        /// GTHotelId is copied from static data. HotelCode is the supplier's own code, used to find
        /// that row.
        /// </summary>
        public string GTHotelId { get; set; }
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public AddressType Address { get; set; }
        public string StarRating { get; set; }
        public string Meals { get; set; }
        public string BedType { get; set; }
        public string Offer { get; set; }
        public string CnxPolicy { get; set; }
    }

    public class AddressType
    {
        /// <summary>
        /// Static data fills this with a single line taken from its Address column.
        /// </summary>
        public string[] AddressLines { get; set; }
        public string CityName { get; set; }
        public string PostalCode { get; set; }
        public string Province { get; set; }
        public string Country { get; set; }
    }

    /// <summary>
    /// Name, rating and city come from static hotel data first. The request city's names then fill
    /// only fields that are still empty.
    /// </summary>
    public class HotelRoomRS
    {
        public string EchoToken { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TimeStamp { get; set; }
        public int SourceId { get; set; }
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        public string GTCityId { get; set; }
        public string CityName { get; set; }
        public string PostCode { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public RoomsType[] RoomTypes { get; set; }
    }

    public class RoomsType
    {
        public string RoomTypeCode { get; set; }
        public string RoomType { get; set; }
        public string BoardBasis { get; set; }
        public string FilterMealType { get; set; }
        public string Status { get; set; }
        public decimal TotalPrice { get; set; }
        public string Offer { get; set; }
        public string AdditionalDetails { get; set; }
        public string CnxPolicy { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
        public BasicAmenity RoomAmenities { get; set; }
        public string OtherFacilities { get; set; }
    }

    public class BasicAmenity
    {
        public string Amenities { get; set; }
    }

    /// <summary>
    /// The default policy replaces any earlier array here with exactly one penalty.
    /// </summary>
    public class CancelPenaltiesType
    {
        public CancelPenaltyType[] CancelPenalties { get; set; }
    }

    /// <summary>
    /// A charge window. Deadline-based windows start no earlier than today, and the default penalty
    /// runs from today to the given end date.
    /// </summary>
    public class CancelPenaltyType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public AmountPercentType AmountPercent { get; set; }
    }

    public class AmountPercentType
    {
        /// <summary>
        /// The default policy sets Percent here together with a Percent value of 100, leaving
        /// Amount and NmbrOfNights at 0.
        /// </summary>
        public AmountPercentTypeBasisType BasisType { get; set; }
        public decimal Amount { get; set; }
        public decimal Percent { get; set; }
        public int NmbrOfNights { get; set; }
    }

    /// <summary>
    /// Written to XML by member name. A missing element leaves Percent, the zero value.
    /// </summary>
    public enum AmountPercentTypeBasisType
    {
        Percent,
        FixedValue,
        Nights
    }

    public class CommonCancelPolicy
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public decimal Amount { get; set; }
    }

    public class BookingRoom
    {
        /// <summary>
        /// These totals are set on their own and are not derived from the Adults and Childs arrays,
        /// so nothing here keeps them in step.
        /// </summary>
        public int TotalAdult { get; set; }
        public int TotalChild { get; set; }
        public Guest[] Adults { get; set; }
        public Guest[] Childs { get; set; }
    }

    public class Guest
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DOB { get; set; }
        public string DocumentId { get; set; }
    }

    /// <summary>
    /// Request for CheckRates, carrying one chosen RoomsType in Accommodation plus one BookingRoom
    /// per room.
    /// </summary>
    public class CheckRatesRQ
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public Agent Agent { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public RoomsType Accommodation { get; set; }
        public BookingRoom[] Rooms { get; set; }
        public string Remarks { get; set; }
    }

    public class CheckRatesRS
    {
        public string TraceId { get; set; }
        public string Status { get; set; }
        public string TotalAmount { get; set; }
        public AddressType HotelAddress { get; set; }
        public string PhoneNo { get; set; }
        public string Timings { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
        public string ImportantInfo { get; set; }
    }

    /// <summary>
    /// Carries the same core fields as CheckRatesRQ plus a file booking id and customer contact
    /// details.
    /// </summary>
    public class HotelBookRQ
    {
        public string TraceId { get; set; }
        public string FileBookingId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public Agent Agent { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public RoomsType Accommodation { get; set; }
        public BookingRoom[] Rooms { get; set; }
        public AddressType CustomerAddress { get; set; }
        public string EmailId { get; set; }
        public string MobileNo { get; set; }
        public string Remarks { get; set; }
    }

    public class HotelBookRS
    {
        public string FileBookingId { get; set; }
        public string Status { get; set; }
        public string SupplierRef { get; set; }
        public AddressType HotelAddress { get; set; }
        public string PhoneNo { get; set; }
        public string Timings { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
        public string ImportantInfo { get; set; }
    }

    /// <summary>
    /// One type serves as both the cancel request read from XML and the value passed to
    /// CancelBookingRQRS. It holds credentials and the supplier reference next to the cancel id and
    /// status fields.
    /// </summary>
    public class HotelCancelRQRS
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string SupplierRef { get; set; }
        public string CancelId { get; set; }
        public string CancelStatus { get; set; }
    }
}
