// Stand-in for the Vitero virtual classroom service, which cannot be had here: a SOAP endpoint on
// 127.0.0.1 that keeps customers, users, groups and their participants, bookings, folders and
// session codes in memory and answers each request from that state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ViteroServerStandIn
{
    public sealed class ViteroServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private class User { public int Id; public int CustomerId; public Dictionary<string, string> Fields = new Dictionary<string, string>(); }
        private class Group { public int Id; public int CustomerId; public string Name; public int FolderId; public Dictionary<int, int> Roles = new Dictionary<int, int>(); }
        private class Booking { public int Id; public int GroupId; public string EventName; public string Start; public string End; public int RoomSize; }
        private class Folder { public int Id; public int? ParentId; public string Name; public string DisplayType; public byte[] Content; }
        private class Fault : Exception { public int Code; public Fault(int code) { Code = code; } }

        private readonly string _registrarName;
        private readonly string _registrarPassword;
        private readonly HashSet<int> _customers;
        private readonly int[] _roomSizes;
        private readonly Dictionary<int, User> _users = new Dictionary<int, User>();
        private readonly Dictionary<int, Group> _groups = new Dictionary<int, Group>();
        private readonly Dictionary<int, Booking> _bookings = new Dictionary<int, Booking>();
        private readonly Dictionary<int, Folder> _folders = new Dictionary<int, Folder>();
        private readonly List<Tuple<int, int?, string>> _sessionCodes = new List<Tuple<int, int?, string>>();
        private readonly HttpListener _listener = new HttpListener();
        private int _nextId = 1000;

        /// <param name="customers">the customer ids the service knows</param>
        /// <param name="roomSizes">the room sizes its licence offers</param>
        public ViteroServer(string registrarName, string registrarPassword, IEnumerable<int> customers, IEnumerable<int> roomSizes, int port = 0)
        {
            _registrarName = registrarName;
            _registrarPassword = registrarPassword;
            _customers = new HashSet<int>(customers);
            _roomSizes = roomSizes.ToArray();
            Port = port != 0 ? port : FreePort();
        }

        public int Port { get; }

        /// <summary>The address of the SOAP endpoint.</summary>
        public string Url => "http://127.0.0.1:" + Port + "/vitero/services";

        public void Start()
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = reader.ReadToEnd();
                string response;
                int status = 200;
                lock (this)
                {
                    try { response = Envelope(Answer(request)); }
                    catch (Fault fault) { status = 500; response = FaultEnvelope("An error occured", fault.Code); }
                    catch (UnauthorizedAccessException) { status = 500; response = FaultEnvelope("WssSoapFaultException: Authentication failed", null); }
                    catch (Exception ex) { status = 500; response = FaultEnvelope("Validation error", null, ex.Message); }
                }
                var bytes = Encoding.UTF8.GetBytes(response);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Envelope(XElement body)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP-ENV", Soap), new XElement(Soap + "Body", body)).ToString();
        }

        private static string FaultEnvelope(string faultString, int? code, string detail = null)
        {
            return Envelope(new XElement(Soap + "Fault",
                new XElement("faultcode", "SOAP-ENV:Server"),
                new XElement("faultstring", faultString),
                new XElement("detail", code.HasValue ? new XElement("errorCode", code.Value) : null, detail != null ? new XElement("message", detail) : null)));
        }

        /// <summary>The operation of the request's body, answered from and applied to the state.</summary>
        private XElement Answer(string request)
        {
            // A file upload comes as a multipart message: its SOAP part is the envelope in it.
            int start = request.IndexOf("<SOAP-ENV:Envelope", StringComparison.Ordinal);
            int end = request.IndexOf("</SOAP-ENV:Envelope>", StringComparison.Ordinal) + "</SOAP-ENV:Envelope>".Length;
            var document = XDocument.Parse(request.Substring(start, end - start));
            var token = document.Descendants(Wsse + "UsernameToken").FirstOrDefault();
            if (token == null || (string)token.Element(Wsse + "Username") != _registrarName || (string)token.Element(Wsse + "Password") != _registrarPassword)
                throw new UnauthorizedAccessException();
            var operation = document.Root.Element(Soap + "Body").Elements().First();
            XNamespace ns = operation.Name.Namespace;
            Func<string, string> value = name => (string)operation.Descendants(ns + name).FirstOrDefault();
            Func<string, int> id = name => { int v; if (!int.TryParse(value(name), out v)) throw new Fault(303); return v; };
            string responseName = operation.Name.LocalName.Replace("Request", "Response");
            var response = new XElement(ns + responseName);

            switch (operation.Name.LocalName)
            {
                case "createUserRequest":
                    {
                        int customer = Customer(id("customerid"));
                        var user = new User { Id = _nextId++, CustomerId = customer };
                        foreach (var field in operation.Element(ns + "user").Elements())
                            user.Fields[field.Name.LocalName] = field.Value;
                        if (_users.Values.Any(u => string.Equals(u.Fields["username"], user.Fields["username"], StringComparison.OrdinalIgnoreCase)))
                            throw new Fault(51);
                        _users[user.Id] = user;
                        response.Add(new XElement(ns + "userid", user.Id));
                        break;
                    }
                case "updateUserRequest":
                    {
                        var user = UserOf(id("id"));
                        foreach (var field in operation.Element(ns + "user").Elements().Where(f => f.Name.LocalName != "id" && f.Value.Length > 0))
                            user.Fields[field.Name.LocalName] = field.Value;
                        break;
                    }
                case "getUserListByCustomerRequest":
                    {
                        int customer = Customer(id("customerid"));
                        foreach (var user in _users.Values.Where(u => u.CustomerId == customer))
                            response.Add(UserElement(ns, user));
                        break;
                    }
                case "getUserRequest":
                    response.Add(UserElement(ns, UserOf(id("userid"))));
                    break;
                case "deleteUserRequest":
                    {
                        var user = UserOf(id("userid"));
                        _users.Remove(user.Id);
                        foreach (var group in _groups.Values)
                            group.Roles.Remove(user.Id);
                        break;
                    }
                case "storeAvatarRequest":
                    UserOf(id("userid")).Fields["avatar"] = value("filename");
                    break;
                case "createGroupRequest":
                    {
                        int customer = Customer(id("customerid"));
                        string name = value("name");
                        if (_groups.Values.Any(g => g.CustomerId == customer && g.Name == name))
                            throw new Fault(152);
                        var folder = new Folder { Id = _nextId++, Name = name };
                        _folders[folder.Id] = folder;
                        var group = new Group { Id = _nextId++, CustomerId = customer, Name = name, FolderId = folder.Id };
                        _groups[group.Id] = group;
                        response.Add(new XElement(ns + "groupid", group.Id));
                        break;
                    }
                case "deleteGroupRequest":
                    {
                        var group = GroupOf(id("groupid"));
                        _groups.Remove(group.Id);
                        DeleteFolder(group.FolderId);
                        foreach (var booking in _bookings.Values.Where(b => b.GroupId == group.Id).ToList())
                            _bookings.Remove(booking.Id);
                        break;
                    }
                case "getGroupRequest":
                    {
                        var group = GroupOf(id("groupid"));
                        response.Add(new XElement(ns + "group", new XElement(ns + "id", group.Id), new XElement(ns + "name", group.Name),
                            group.Roles.Select(r => new XElement(ns + "participant", new XElement(ns + "userid", r.Key), new XElement(ns + "role", r.Value)))));
                        break;
                    }
                case "addUserToGroupRequest":
                    {
                        var group = GroupOf(id("groupid"));
                        var user = UserOf(id("userid"));
                        if (!group.Roles.ContainsKey(user.Id))
                            group.Roles[user.Id] = 0;
                        break;
                    }
                case "changeGroupRoleRequest":
                    {
                        var group = GroupOf(id("groupid"));
                        int userId = id("userid");
                        if (!group.Roles.ContainsKey(userId))
                            throw new Fault(153);
                        group.Roles[userId] = id("role");
                        break;
                    }
                case "removeUserFromGroupRequest":
                    {
                        var group = GroupOf(id("groupid"));
                        if (!group.Roles.Remove(id("userid")))
                            throw new Fault(153);
                        break;
                    }
                case "getBookableRoomsForGroupRequest":
                    {
                        GroupOf(id("groupid"));
                        string from = value("start"), to = value("end");
                        var taken = _bookings.Values.Where(b => Overlaps(b, from, to)).Select(b => b.RoomSize).ToList();
                        foreach (int size in _roomSizes.Where(s => !taken.Contains(s)))
                            response.Add(new XElement(ns + "roomsize", size));
                        break;
                    }
                case "getBookingListByGroupAndDateRequest":
                    {
                        int groupId = id("groupid");
                        string from = value("start"), to = value("end");
                        foreach (var booking in _bookings.Values.Where(b => b.GroupId == groupId && Overlaps(b, from, to)))
                            response.Add(BookingElement(ns, booking));
                        break;
                    }
                case "createBookingRequest":
                    {
                        var group = GroupOf(id("groupid"));
                        var booking = new Booking { Id = _nextId++, GroupId = group.Id, EventName = value("eventname"), Start = value("start"), End = value("end"), RoomSize = id("roomsize") };
                        if (string.CompareOrdinal(booking.End, DateTime.Now.ToString("yyyyMMddHHmm")) < 0)
                            throw new Fault(505);
                        if (!_roomSizes.Contains(booking.RoomSize) || _bookings.Values.Any(b => b.RoomSize == booking.RoomSize && Overlaps(b, booking.Start, booking.End)))
                            throw new Fault(501);
                        _bookings[booking.Id] = booking;
                        response.Add(new XElement(ns + "bookingid", booking.Id));
                        break;
                    }
                case "updateBookingRequest":
                    {
                        var booking = BookingOf(id("bookingid"));
                        booking.EventName = value("eventname");
                        booking.Start = value("start");
                        booking.End = value("end");
                        break;
                    }
                case "getBookingByIdRequest":
                    response.Add(BookingElement(ns, BookingOf(id("bookingid"))));
                    break;
                case "deleteBookingRequest":
                    _bookings.Remove(BookingOf(id("bookingid")).Id);
                    break;
                case "getBookingListByUserAndCustomerRequest":
                    {
                        int userId = UserOf(id("userid")).Id;
                        int customer = Customer(id("customerid"));
                        string from = value("start"), to = value("end");
                        foreach (var booking in _bookings.Values.Where(b => _groups[b.GroupId].CustomerId == customer && _groups[b.GroupId].Roles.ContainsKey(userId) && Overlaps(b, from, to)))
                            response.Add(BookingElement(ns, booking));
                        break;
                    }
                case "getGroupFolderRequest":
                    response.Add(FolderElement(ns, _folders[GroupOf(id("groupid")).FolderId]));
                    break;
                case "createFolderRequest":
                    {
                        var parent = FolderOf(id("parentnodeid"));
                        var folder = new Folder { Id = _nextId++, ParentId = parent.Id, Name = value("name"), DisplayType = value("displaytype") };
                        _folders[folder.Id] = folder;
                        response.Add(new XElement(ns + "nodeid", folder.Id));
                        break;
                    }
                case "deleteNodeRequest":
                    DeleteFolder(FolderOf(id("nodeid")).Id);
                    break;
                case "storeFileRequest":
                    {
                        var parent = FolderOf(id("foldernodeid"));
                        var file = new Folder { Id = _nextId++, ParentId = parent.Id, Name = value("filename"), Content = Encoding.UTF8.GetBytes(request.Substring(end)) };
                        _folders[file.Id] = file;
                        response.Add(new XElement(ns + "nodeid", file.Id));
                        break;
                    }
                case "createBookingSessionCodeRequest":
                    response.Add(new XElement(ns + "code", NewSessionCode(null, BookingOf(id("bookingid")).Id)));
                    break;
                case "createPersonalSessionCodeRequest":
                    response.Add(new XElement(ns + "code", NewSessionCode(UserOf(id("userid")).Id, null)));
                    break;
                case "createPersonalBookingSessionCodeRequest":
                    response.Add(new XElement(ns + "code", NewSessionCode(UserOf(id("userid")).Id, BookingOf(id("bookingid")).Id)));
                    break;
                case "getSessionCodeListByUserAndBookingRequest":
                    {
                        int userId = UserOf(id("userid")).Id, bookingId = BookingOf(id("bookingid")).Id;
                        foreach (var code in _sessionCodes.Where(c => c.Item1 == userId && c.Item2 == bookingId))
                            response.Add(new XElement(ns + "sessioncode", new XElement(ns + "code", code.Item3)));
                        break;
                    }
                case "getSessionListRequest":
                case "getSessionUserListRequest":
                    // No session is ever held in this stand-in's rooms, so there is nothing recorded.
                    GroupOf(id("groupid"));
                    break;
                default:
                    throw new Fault(2);
            }
            return response;
        }

        private int Customer(int customerId)
        {
            if (!_customers.Contains(customerId))
                throw new Fault(101);
            return customerId;
        }

        private User UserOf(int userId)
        {
            User user;
            if (!_users.TryGetValue(userId, out user))
                throw new Fault(53);
            return user;
        }

        private Group GroupOf(int groupId)
        {
            Group group;
            if (!_groups.TryGetValue(groupId, out group))
                throw new Fault(151);
            return group;
        }

        private Booking BookingOf(int bookingId)
        {
            Booking booking;
            if (!_bookings.TryGetValue(bookingId, out booking))
                throw new Fault(506);
            return booking;
        }

        private Folder FolderOf(int nodeId)
        {
            Folder folder;
            if (!_folders.TryGetValue(nodeId, out folder))
                throw new Fault(601);
            return folder;
        }

        private void DeleteFolder(int nodeId)
        {
            foreach (var child in _folders.Values.Where(f => f.ParentId == nodeId).ToList())
                DeleteFolder(child.Id);
            _folders.Remove(nodeId);
        }

        private string NewSessionCode(int? userId, int? bookingId)
        {
            string code = Guid.NewGuid().ToString("N").Substring(0, 12);
            _sessionCodes.Add(Tuple.Create(userId ?? 0, bookingId, code));
            return code;
        }

        /// <summary>Times are yyyyMMddHHmm, so they compare as text.</summary>
        private static bool Overlaps(Booking booking, string from, string to)
        {
            return string.CompareOrdinal(booking.Start, to) < 0 && string.CompareOrdinal(booking.End, from) > 0;
        }

        private XElement UserElement(XNamespace ns, User user)
        {
            var element = new XElement(ns + "user", new XElement(ns + "id", user.Id));
            foreach (var field in new[] { "username", "firstname", "surname", "email", "title", "company", "locale", "timezone", "phone", "fax", "mobile", "country", "zip", "city", "street" })
            {
                string text;
                element.Add(new XElement(ns + field, user.Fields.TryGetValue(field, out text) ? text : string.Empty));
            }
            element.Add(new XElement(ns + "customer", new XElement(ns + "customerid", user.CustomerId)));
            return element;
        }

        private static XElement BookingElement(XNamespace ns, Booking booking)
        {
            return new XElement(ns + "booking", new XElement(ns + "bookingid", booking.Id), new XElement(ns + "groupid", booking.GroupId),
                new XElement(ns + "eventname", booking.EventName), new XElement(ns + "start", booking.Start), new XElement(ns + "end", booking.End),
                new XElement(ns + "roomsize", booking.RoomSize));
        }

        private XElement FolderElement(XNamespace ns, Folder folder)
        {
            return new XElement(ns + "folder", new XElement(ns + "nodeid", folder.Id), new XElement(ns + "name", folder.Name),
                _folders.Values.Where(f => f.ParentId == folder.Id).Select(f => FolderElement(ns, f)));
        }
    }
}
