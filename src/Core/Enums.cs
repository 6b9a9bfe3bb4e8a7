/*
 * Declares the request event kinds and the hotel sources, with Serhs explicitly set to 1.
 */
namespace Core
{
    public enum EventType
    {
        MultiCitySearch,
        HotelSearch,
        RoomPrice,
        PreBook,
        Book,
        CancelBooking
    }

    public enum HotelSource
    {
        Serhs = 1
    }
}
