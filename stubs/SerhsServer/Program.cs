// Stand-in for the Serhs Tourism XML API, which can't be reached from here: it answers the ACCOMMODATIONS_AVAIL,
// ACCOMMODATION_BOOKING, CONFIRM and CANCEL requests of SerhsTourism.cs on 127.0.0.1 from the hotels of Inventory.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace SerhsServer
{
    public class Program
    {
        private record Ticket(XElement Hotel, XElement Concept, XElement Board, decimal Amount, DateTime Start);

        private static XElement _inventory;
        private static readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>();
        private static readonly Dictionary<string, Ticket> _preBookings = new Dictionary<string, Ticket>();
        private static readonly Dictionary<string, Ticket> _bookings = new Dictionary<string, Ticket>();
        private static readonly NumberFormatInfo _amountFormat = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
        private static int _sequence;

        public static void Main(string[] args)
        {
            _inventory = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Inventory.xml"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8931") + "/");
            listener.Start();
            Console.WriteLine("Serhs stand-in listening on " + listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XElement response;
                try
                {
                    response = Answer(XElement.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()));
                }
                catch (Exception ex)
                {
                    response = Error(ex.Message);
                }
                byte[] body = Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                using (Stream output = context.Response.OutputStream)
                {
                    if (Convert.ToString(context.Request.Headers["Accept-Encoding"]).Contains("gzip"))
                    {
                        context.Response.AddHeader("Content-Encoding", "gzip");
                        using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                            gzip.Write(body, 0, body.Length);
                    }
                    else
                        output.Write(body, 0, body.Length);
                }
            }
        }

        private static XElement Answer(XElement request)
        {
            XElement client = request.Element("client"), account = _inventory.Element("client");
            if (client == null || (string)client.Attribute("code") != (string)account.Attribute("code") || (string)client.Attribute("branch") != (string)account.Attribute("branch") || (string)client.Attribute("password") != (string)account.Attribute("password"))
                return Error("client not valid");
            switch ((string)request.Attribute("type"))
            {
                case "ACCOMMODATIONS_AVAIL":
                    return Avail(request);
                case "ACCOMMODATION_BOOKING":
                    return PreBook(request);
                case "CONFIRM":
                    return Confirm(request);
                case "CANCEL":
                    return Cancel(request);
                default:
                    return Error("unknown request type");
            }
        }

        private static XElement Avail(XElement request)
        {
            Dictionary<string, string> criteria = request.Element("searchCriteria").Elements("criterion").Where(c => (string)c.Attribute("code") != "accommodationCode").ToDictionary(c => (string)c.Attribute("code"), c => (string)c.Attribute("value"));
            List<string> codes = request.Element("searchCriteria").Elements("criterion").Where(c => (string)c.Attribute("code") == "accommodationCode").Select(c => ((string)c.Attribute("value")).Trim('[', ']')).ToList();
            DateTime start = Date(request.Element("period").Attribute("start")), end = Date(request.Element("period").Attribute("end"));
            List<XElement> rooms = request.Element("rooms").Elements("room").ToList();
            XElement accommodations = new XElement("accommodations");
            foreach (XElement city in _inventory.Elements("city").Where(c => (criteria.ContainsKey("city") && criteria["city"] == (string)c.Attribute("code")) || (criteria.ContainsKey("area") && criteria["area"] == (string)c.Attribute("area"))))
            {
                foreach (XElement hotel in city.Elements("hotel").Where(h => codes.Count == 0 || codes.Contains((string)h.Attribute("code"))))
                {
                    List<XElement> concepts = hotel.Elements("concept").Where(k => rooms.All(r => Count(r, "adults") <= (int)k.Attribute("adults") && Count(r, "children") <= (int)k.Attribute("children"))).ToList();
                    if (concepts.Count == 0)
                        continue;
                    XElement offer = hotel.Descendants("offer").FirstOrDefault();
                    accommodations.Add(new XElement("accommodation", hotel.Attribute("code"), hotel.Attribute("name"), hotel.Attribute("type"),
                        new XElement("category", new XAttribute("name", (string)hotel.Attribute("category"))),
                        new XElement("city", city.Attribute("name"), hotel.Attribute("zipCode")),
                        new XElement("country", new XAttribute("name", (string)hotel.Attribute("country"))),
                        offer == null ? null : new XElement("offer", offer.Attribute("name")),
                        new XElement("concepts", concepts.Select(k => new XElement("concept", k.Attribute("code"), k.Attribute("name"),
                            new XElement("boards", k.Elements("board").Select(b => Board(hotel, k, b, start, end, rooms.Count))),
                            CancelPolicies(k.Elements("board").Select(b => (string)b.Attribute("cancelPolicyId")), start))))));
                }
            }
            if (!accommodations.HasElements)
                return Error("no availability");
            return new XElement("response", request.Attribute("type"), request.Attribute("sessionId"), accommodations);
        }

        private static XElement Board(XElement hotel, XElement concept, XElement board, DateTime start, DateTime end, int rooms)
        {
            decimal amount = decimal.Parse((string)board.Attribute("rate"), CultureInfo.InvariantCulture) * (end - start).Days * rooms;
            string ticket = "T" + ++_sequence;
            _tickets[ticket] = new Ticket(hotel, concept, board, amount, start);
            return new XElement("board", board.Attribute("code"), board.Attribute("name"), new XAttribute("ticket", ticket), board.Attribute("cancelPolicyId"),
                new XElement("price", new XAttribute("amount", Amount(amount)), new XAttribute("currencyCode", "EUR")),
                board.Element("offer"),
                hotel.Element("extraCharge") == null ? null : new XElement("extraCharges", hotel.Elements("extraCharge").Select(e => new XElement("extraCharge", e.Attribute("code"), e.Attribute("name"), e.Attribute("type"), e.Attribute("obligatory"),
                    new XAttribute("amount", Amount(decimal.Parse((string)e.Attribute("amount"), CultureInfo.InvariantCulture))), new XAttribute("currencyCode", "EUR"),
                    new XAttribute("start", start.ToString("yyyyMMdd")), new XAttribute("end", end.ToString("yyyyMMdd")), new XAttribute("from", "0"), new XAttribute("to", "99")))));
        }

        private static XElement PreBook(XElement request)
        {
            XElement accommodation = request.Element("accommodation");
            Ticket ticket;
            if (!_tickets.TryGetValue((string)accommodation.Attribute("ticket"), out ticket) || (string)ticket.Hotel.Attribute("code") != (string)accommodation.Attribute("code")
                || (string)ticket.Concept.Attribute("code") != (string)accommodation.Attribute("concept") || (string)ticket.Board.Attribute("code") != (string)accommodation.Attribute("board"))
                return Error("accommodation not available for this ticket");
            string code = "PB" + ++_sequence;
            _preBookings[code] = ticket;
            return new XElement("response", request.Attribute("type"),
                new XElement("accommodation", ticket.Hotel.Attribute("code"), ticket.Hotel.Attribute("name")),
                new XElement("preBooking", new XAttribute("code", code)),
                new XElement("amount_details", new XElement("total_amount", Amount(ticket.Amount))),
                Remarks(ticket), CancelPolicies(new[] { (string)ticket.Board.Attribute("cancelPolicyId") }, ticket.Start));
        }

        private static XElement Confirm(XElement request)
        {
            Ticket ticket;
            string preBooking = (string)request.Element("preBookings").Element("preBooking").Attribute("code");
            if (!_preBookings.Remove(preBooking, out ticket))
                return Error("unknown preBooking " + preBooking);
            string code = "BK" + ++_sequence;
            _bookings[code] = ticket;
            return new XElement("response", request.Attribute("type"),
                new XElement("bookings", new XElement("booking", new XAttribute("code", code))),
                Remarks(ticket), CancelPolicies(new[] { (string)ticket.Board.Attribute("cancelPolicyId") }, ticket.Start));
        }

        private static XElement Cancel(XElement request)
        {
            string booking = (string)request.Element("booking").Attribute("code");
            if (!_bookings.Remove(booking))
                return Error("unknown booking " + booking);
            return new XElement("response", request.Attribute("type"),
                new XElement("cancel", new XAttribute("code", "CX" + ++_sequence)),
                new XElement("booking", new XAttribute("code", booking), new XAttribute("cancelled", "yes")));
        }

        private static XElement Remarks(Ticket ticket)
        {
            XElement hotel = ticket.Hotel;
            return new XElement("remarks", new XElement("collects", new XElement("collect",
                new XElement("address", (string)hotel.Attribute("address")), new XElement("zip_code", (string)hotel.Attribute("zipCode")),
                new XElement("city", (string)hotel.Parent.Attribute("name")), new XElement("country", (string)hotel.Attribute("country")),
                new XElement("phone", (string)hotel.Attribute("phone")), new XElement("hours", (string)hotel.Attribute("hours")))));
        }

        private static XElement CancelPolicies(IEnumerable<string> ids, DateTime start)
        {
            return new XElement("cancelPolicies", _inventory.Elements("cancelPolicy").Where(p => ids.Contains((string)p.Attribute("id"))).Select(p => new XElement("cancelPolicy",
                p.Attribute("id"), p.Attribute("type"), p.Attribute("value"), new XAttribute("releaseDate", start.AddDays(-(int)p.Attribute("daysBefore")).ToString("yyyyMMdd")))));
        }

        private static XElement Error(string message)
        {
            return new XElement("response", new XElement("error", "0009 - " + message));
        }

        private static int Count(XElement room, string name)
        {
            string count = (string)room.Attribute(name);
            return string.IsNullOrEmpty(count) ? 0 : Convert.ToInt32(count);
        }

        private static DateTime Date(XAttribute value)
        {
            return DateTime.ParseExact(value.Value, "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        private static string Amount(decimal amount)
        {
            return amount.ToString("#,##0.00", _amountFormat);
        }
    }
}
