/*
 * Keeps audit data as files under the folder named by the XmlPath app setting: XML documents saved
 * and read by name, and tab-separated records appended to Audit.log and Booking.log. Every path
 * goes through GetPath, which rejects any path that resolves outside that root. Booking details
 * are wrapped in one Booking element and stored through SaveXml. Log appends share one lock, and
 * missing folders are created on each write.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml.Linq;

namespace Core
{
    public static class Audit
    {
        private static readonly object _logLock = new object();

        /// <summary>
        /// The root and the result are both made full paths, so a name like ../x.xml under root
        /// /data becomes /x.xml, whose relative path starts with ".." and throws.
        /// </summary>
        private static string GetPath(string name, string folder)
        {
            string root = Path.GetFullPath(ConfigurationManager.AppSettings["XmlPath"]);
            string path = Path.GetFullPath(Path.Combine(root, folder, name));
            if (Path.GetRelativePath(root, path).StartsWith(".."))
                throw new ArgumentException("path outside XmlPath: " + name);
            return path;
        }

        public static void SaveXml(string name, string xml, string folder)
        {
            string path = GetPath(name + ".xml", folder);
            // The name may carry subfolders, such as the Bookings/ prefix InsertBookingDetail
            // passes; an existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
        }

        public static string FetchHotelXml(string name, string folder)
        {
            string path = GetPath(name + ".xml", folder);
            // A missing file gives an empty string, not an exception.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public static void Add(string traceId, string eventType, string message, string detail, string source, bool success, string request, string response, int supplierCount, int parseCount)
        {
            WriteLine("Audit.log", traceId, eventType, source, success.ToString(), message, supplierCount + "/" + parseCount, detail);
        }

        public static void HotelBookingLog(string traceId, string eventType, string message, string detail, string source, bool success)
        {
            WriteLine("Booking.log", traceId, eventType, source, success.ToString(), message, detail);
        }

        public static void InsertBookingDetail(string fileBookingId, string traceId, string supplier, string userName, string status, string request, string response, string bookRequest, string bookResult, string source)
        {
            // Only fileBookingId and userName fall back to empty; a null traceId, supplier, status
            // or source makes the XAttribute constructor throw.
            XElement booking = new XElement("Booking", new XAttribute("FileBookingId", fileBookingId ?? string.Empty), new XAttribute("TraceId", traceId), new XAttribute("Supplier", supplier),
                new XAttribute("UserName", userName ?? string.Empty), new XAttribute("Status", status), new XAttribute("Source", source),
                new XElement("SupplierRQ", request), new XElement("SupplierRS", response), new XElement("BookRQ", bookRequest), new XElement("BookRS", bookResult));
            // Stored as Bookings/<traceId>.xml, so a later booking with the same traceId replaces
            // the file.
            SaveXml("Bookings/" + traceId, booking.ToString(), "");
        }

        public static string SerializeError(string message, string traceId)
        {
            return new XElement("Error", new XAttribute("TraceId", traceId ?? string.Empty), message).ToString();
        }

        private static void WriteLine(string file, params string[] fields)
        {
            string path = GetPath(file, "");
            lock (_logLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // One record per line: local time in sortable form, then the fields joined by
                // tabs, with newlines in them turned into spaces and null fields written as empty.
                File.AppendAllText(path, DateTime.Now.ToString("s") + "\t" + string.Join("\t", fields).Replace(Environment.NewLine, " ") + Environment.NewLine);
            }
        }
    }
}
