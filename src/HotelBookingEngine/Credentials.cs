/*
 * Copies supplier login details, found by supplier code in an agent's mapping list, into the ref
 * parameters.
 */
using System.Collections.Generic;
using System.Linq;

namespace HotelBookingEngine
{
    public static class Credentials
    {
        public static bool getCredentials(List<AgentSupplierMapping> AgentSupplierMapping, ref string userName, ref string password, ref string branch, string traceId, string supplierCode, bool isLive)
        {
            // A null list or no match returns false and leaves the ref values as they were. If
            // codes are duplicated, the first match wins.
            AgentSupplierMapping mapping = AgentSupplierMapping == null ? null : AgentSupplierMapping.FirstOrDefault(m => m.SupplierCode == supplierCode);
            if (mapping == null)
                return false;
            userName = mapping.UserName;
            password = mapping.Password;
            branch = mapping.Branch;
            return true;
        }
    }
}
