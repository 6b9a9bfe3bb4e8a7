using System;
using System.Collections.Generic;

namespace HotelBookingEngine
{
    public static class MapHotelBoardBasis
    {
        /// <summary>
        /// Keys match case-insensitively, so "room only" also maps to RO.
        /// </summary>
        private static readonly Dictionary<string, string> _boardBasis = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Room Only", "RO" },
            { "Bed and Breakfast", "BB" },
            { "Half Board", "HB" },
            { "Full Board", "FB" },
            { "All Inclusive", "AI" }
        };

        public static string GetMappedBoardBasis(string boardName)
        {
            string code;
            // Trims before the lookup. " half board " gives HB, while an unknown name such as
            // "Breakfast" comes back unchanged.
            return _boardBasis.TryGetValue(boardName.Trim(), out code) ? code : boardName;
        }

        public static bool IsMasterBoardBasis(string code)
        {
            // Values are compared case-sensitively, so "BB" is true and "bb" is false.
            return _boardBasis.ContainsValue(code);
        }
    }
}
