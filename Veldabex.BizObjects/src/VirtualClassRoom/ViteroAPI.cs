/*
 * Wraps a SOAP web service for virtual classroom users, groups, bookings, folders, files and
 * session codes behind IVirtualClassRoomAPI. Each operation loads an embedded XML template and
 * fills its $placeholder$ tokens: credentials, a timestamp and a nonce first, then the escaped
 * arguments. It posts the request through DoRequest, or through the multipart DoRequestMTOM for
 * files, and passes the result to CheckResponse before reading values with LINQ to XML. Transport
 * and service failures are caught and recorded in the shared _lastError and _lastErrorCode fields,
 * which each request clears first, so LastError describes only the latest call. Multi-step
 * operations such as booking creation chain requests in a fixed order, and SyncUsers, also started
 * through Run, pushes the mandator's database users to the service.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using System.Net;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using WELRODOR.Utils;
using System.Data;

namespace Veldabex.BizObjects.VirtualClassRoom {
    /// <summary>
    /// The long-term operation base lets a user sync run with progress feedback through Run. The
    /// inherited _mandator supplies the API URL, the customer id, the registrar credentials and the
    /// client URL that every request and built link depends on.
    /// </summary>
    [Serializable]
    class ViteroAPI : VeldabexLongTermOperationBase, IVirtualClassRoomAPI {
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(ViteroAPI));

        /// <summary>
        /// For callers with no acting user: it chains to the full constructor with a null app user.
        /// </summary>
        internal ViteroAPI( Mandator mandator )
            : this( mandator, null ) { }
        internal ViteroAPI( Mandator mandator, AppUser appUser )
            : base( mandator, appUser ) {
            // Maps the numeric errorCode that the server puts in an "an error occured" fault to
            // readable text for LastError. A code with no entry here still becomes LastErrorCode,
            // but the message then has an empty explanation.
            errorCodes[2] = "unknown error";
            errorCodes[3] = "internal error";
            errorCodes[4] = "insufficient rights";
            errorCodes[51] = "another user with this name already exists";
            errorCodes[52] = "another user with this Email already exists";
            errorCodes[53] = "the user doesn´t exist in the system";
            errorCodes[54] = "a user must be attached to at least one customer";
            errorCodes[101] = "the customer doesn´t exist in the system";
            errorCodes[102] = "the shortname of a new customer already exists";
            errorCodes[103] = "the user is not attached to the customer";
            errorCodes[151] = "the group doesn´t exist in the system";
            errorCodes[152] = "the name and customer of a new group already exists";
            errorCodes[153] = "the relationship between the user and the group doesn´t exist";
            errorCodes[206] = "invalid configuration";
            errorCodes[302] = "invalid list-index";
            errorCodes[303] = "the value of an attribute is not valid";
            errorCodes[304] = "invalid time zone";
            errorCodes[305] = "invalid locale";
            errorCodes[306] = "no monitoring module";
            errorCodes[307] = "no admin pro module";
            errorCodes[308] = "recording does not exist";
            errorCodes[309] = "no webservice module available";
            errorCodes[310] = "no event management module available";
            errorCodes[311] = "no phone module";
            errorCodes[451] = "filesize exceeded";
            errorCodes[452] = "filetype not allowed";
            errorCodes[501] = "booking collision";
            errorCodes[502] = "invalid module selection that is not licenced or not available at this time";
            errorCodes[505] = "booking in the past";
            errorCodes[506] = "booking does not exist";
            errorCodes[508] = "No rooms available";
            errorCodes[601] = "node not found";
            errorCodes[607] = "treenode locked";
            errorCodes[609] = "cannot manipulate root folder";
            errorCodes[703] = "customer expired";
            errorCodes[704] = "available quota exhausted";
            errorCodes[706] = "quota not yet valid (706)";
            errorCodes[1001] = "session code does not exist";
            // SecurityProtocol is a process-wide setting, so each construction forces TLS 1.2 for
            // every outgoing request in the application domain, not just for this instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        private const string MOREPARAMETERS = "<moreParameters />";
        /// <summary>
        /// Read through LastError. DoRequest and DoRequestMTOM empty it at the start of each
        /// request, and CheckResponse or the catch blocks fill it on failure.
        /// </summary>
        private string _lastError = string.Empty;
        /// <summary>
        /// 0 means success, -1 an authentication fault, 1 a validation fault, 2 an unknown fault or
        /// a local exception, and 3 a transport error or an unreadable error body. Any other value
        /// is the server's own errorCode.
        /// </summary>
        private Int32 _lastErrorCode = 0;
        /// <summary>
        /// In milliseconds, so 300000 allows five minutes per request. Both DoRequest and
        /// DoRequestMTOM apply it.
        /// </summary>
        private Int32 _requestTimeout = 300000;


        /// <summary>
        /// The keys are boxed Int32 values, so lookups must pass an int: a string or long key with
        /// the same number would not match any entry.
        /// </summary>
        private System.Collections.Hashtable errorCodes = new Hashtable();

        #region LoadRequestXml
        /// <summary>
        /// Reads the named template from the assembly's embedded resources and fills the
        /// credential, timestamp and nonce placeholders. Each call yields a fresh timestamp and
        /// nonce, so a request needs its own call and a loaded builder should not be posted twice.
        /// The caller then replaces the remaining operation-specific placeholders.
        /// </summary>
        private StringBuilder LoadRequestXml( string name ) {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resName = assembly.GetName().Name;
            // The resource name is the assembly name, then ".Netucate.Resources.", then the file
            // name. If no such resource exists, GetManifestResourceStream returns null and the
            // StreamReader constructor throws.
            StreamReader srNetucate = new StreamReader( assembly.GetManifestResourceStream( resName + ".Netucate.Resources." + name ) );
            StringBuilder xmlRequest = new StringBuilder( srNetucate.ReadToEnd() );
            srNetucate.Close();
            xmlRequest.Replace( "$registrarName$", _mandator.NetucateRegistrarName );
            xmlRequest.Replace( "$registrarPassword$", _mandator.NetucateRegistrarPassword );
            // The timestamp is taken in UTC and written with milliseconds and a trailing Z,
            // matching the ISO 8601 form expected in the $created$ slot.
            DateTime d = DateTime.Now.ToUniversalTime();
            string created = d.ToString( "yyyy-MM-ddTHH:mm:ss.fffZ" );
            xmlRequest.Replace( "$created$", created );
            // A GUID string has 36 characters, so its UTF-8 bytes are 36 long and their Base64
            // form is 48 characters, with no padding because 36 divides by 3.
            string nonce = Convert.ToBase64String( Encoding.UTF8.GetBytes( Guid.NewGuid().ToString() ) );
            xmlRequest.Replace( "$nonce$", nonce );
            return xmlRequest;
        }
        #endregion

        #region LoadRequestTxt
        /// <summary>
        /// Loads a template like LoadRequestXml but leaves every placeholder untouched, including
        /// the credential, timestamp and nonce tokens.
        /// </summary>
        private StringBuilder LoadRequestTxt( string name ) {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resName = assembly.GetName().Name;
            StreamReader srNetucate = new StreamReader( assembly.GetManifestResourceStream( resName + ".Netucate.Resources." + name ) );
            StringBuilder xmlRequest = new StringBuilder( srNetucate.ReadToEnd() );
            srNetucate.Close();
            return xmlRequest;
        }
        #endregion

        #region CheckResponse
        /// <summary>
        /// Turns a parsed response into success or failure and sets LastError and LastErrorCode
        /// when it fails. It returns true only when the document has no SOAP Fault element anywhere
        /// and parsing raised no exception. It never clears an earlier error, so it relies on
        /// DoRequest having reset both fields.
        /// </summary>
        private bool CheckResponse( XDocument response ) {
            // A null response comes from a failed request, so the error that DoRequest already
            // recorded is kept as is.
            if ( response == null ) {
                return false;
            }

            Int32 code = 0;
            try {
                XNamespace ns = "http://schemas.xmlsoap.org/soap/envelope/";
                // Only Fault is looked up in the SOAP envelope namespace. The faultstring, detail,
                // errorCode and request elements below are matched without a namespace.
                XElement elFault = response.Root.Descendants( ns + "Fault" ).FirstOrDefault();
                if ( elFault != null ) {
                    string faultString = elFault.Descendants( "faultstring" ).FirstOrDefault() != null ? elFault.Descendants( "faultstring" ).FirstOrDefault().Value : string.Empty;
                    if ( !string.IsNullOrEmpty( faultString ) ) {
                        // A faultstring that contains both markers is treated as a rejected
                        // credential and gets code -1.
                        if ( faultString.Contains( "WssSoapFaultException" ) && faultString.Contains( "Authentication" ) ) {
                            code = -1;
                            return SetLastError( "Authentication error: " + faultString, code );
                        } else if ( faultString.ToLower().Equals( "validation error" ) ) {
                            code = 1;
                            string fault = elFault.Descendants( "detail" ).Descendants().FirstOrDefault() != null ? elFault.Descendants( "detail" ).Descendants().FirstOrDefault().Value : string.Empty;
                            return SetLastError( "Authentication error: " + fault, code );
                        } else if ( faultString.ToLower().Contains( "an error occured" ) ) {
                            // If errorCode is missing, code 2 is used. For example, errorCode 501
                            // with request createBooking gives "Request error: createBooking.
                            // booking collision". A non-numeric errorCode makes int.Parse throw,
                            // and the catch below then records code 2.
                            code = elFault.Descendants( "errorCode" ).FirstOrDefault() != null ? int.Parse( elFault.Descendants( "errorCode" ).FirstOrDefault().Value ) : 2;
                            string error = errorCodes.ContainsKey( code ) ? errorCodes[code].ToString() : string.Empty;
                            string faultCode = elFault.Descendants( "request" ).FirstOrDefault() != null ? elFault.Descendants( "request" ).FirstOrDefault().Value : string.Empty;
                            string detail = string.Format( "Request error: {0}. {1}", faultCode, error );
                            log.Error( detail );
                            return SetLastError( detail, code );
                        }
                    }
                    // This is reached by an empty faultstring or by one that matched none of the
                    // three patterns above. SetLastError's false result is ignored here because
                    // the final check on code already returns false.
                    code = 2;
                    SetLastError( string.Format( "Unknown error: {0}", ( !string.IsNullOrEmpty( faultString ) ? faultString : "No fault string returned" ) ), code );
                }
            }
            catch ( Exception ex ) {
                // Any parsing exception, such as a response without a root or a bad errorCode,
                // records code 2 so the method returns false.
                SetLastError( "Ecxeption parsing response: " + ex.ToString(), code = 2 );
            }

            // code stays 0 only when no Fault element was found.
            return code == 0;
        }
        #endregion

        #region DoRequest

        /// <summary>
        /// Posts the envelope and returns the parsed response, or null on any failure. It clears
        /// LastError first, so an earlier error does not carry over. With withMultipart the
        /// response body is read as text and only the SOAP envelope is cut out of it, which skips
        /// the MIME parts around it. On failure it logs the request body with the registrar and
        /// user passwords masked.
        /// </summary>
        private XDocument DoRequest( string xmlRequest, bool withMultipart = false ) {

            // The request body is cut out before sending so that only the part between the
            // SOAP-ENV:Body tags is added to the failure log. The end tag is 16 characters long,
            // so the slice ends right after its closing bracket.
            int indexOfBody = xmlRequest.IndexOf( "<SOAP-ENV:Body" );
            int indexOfBodyEnd = xmlRequest.IndexOf( "</SOAP-ENV:Body>" ) + "</SOAP-ENV:Body>".Length;
            string tmp = xmlRequest.Substring( indexOfBody, indexOfBodyEnd - indexOfBody );

            // Both fields are reset so that a success leaves no stale error from an earlier call
            // in LastError.
            _lastError = string.Empty;
            _lastErrorCode = 0;
            WebResponse webResponse = null;

            try {

                WebRequest webRequest = WebRequest.Create( _mandator.NetucateAPIUrl );
                webRequest.Timeout = _requestTimeout;
                webRequest.Method = "POST";
                
                // The writer is closed before GetResponse so the whole body has been written to
                // the request stream before the response is awaited.
                StreamWriter wr = new StreamWriter( webRequest.GetRequestStream() );

                wr.Write( xmlRequest );
                wr.Close();

                webResponse = webRequest.GetResponse();

                // A multipart reply is read as text and cut down to the envelope. For example,
                // with the start tag at index 40 and the end tag at 300, the end index is 300 + 20
                // = 320, and Substring(40, 280) keeps the envelope tags and everything between
                // them.
                if ( withMultipart ) {
                    string multipartReq = string.Empty;
                    using ( StreamReader sr = new StreamReader( webResponse.GetResponseStream() ) ) {
                        multipartReq = sr.ReadToEnd();
                    }

                    if ( !string.IsNullOrEmpty( multipartReq ) ) {

                        try {
                            int indexOfEnv = multipartReq.IndexOf( "<SOAP-ENV:Envelope" );
                            int indexOfEnvEnd = multipartReq.IndexOf( "</SOAP-ENV:Envelope>" ) + "</SOAP-ENV:Envelope>".Length;

                            multipartReq = multipartReq.Substring( indexOfEnv, indexOfEnvEnd - indexOfEnv );

                            return XDocument.Parse( multipartReq );
                        }
                        catch ( Exception ex ) {
                            log.Error( "Exception in multipart Request: " + ex.ToString() + multipartReq );
                        }
                    }
                    // An empty body or a failed parse returns null here without reaching the
                    // failure logging at the end, and LastError stays empty with code 0.
                    return null;
                }
                else {
                    return XDocument.Load( webResponse.GetResponseStream() );
                }
            }
            catch ( WebException wex ) {
                // An HTTP error status that still carries a body usually holds a SOAP fault, so
                // the body is parsed and CheckResponse fills LastError from it. The method still
                // returns null afterwards.
                if ( wex.Response != null &&
                    wex.Status == WebExceptionStatus.ProtocolError ) {
                    string resp = new System.IO.StreamReader( wex.Response.GetResponseStream() ).ReadToEnd();
                    if ( !string.IsNullOrEmpty( resp ) ) {
                        try {
                            XDocument documentResponse = XDocument.Parse( resp );
                            CheckResponse( documentResponse );
                        }
                        catch ( Exception ex ) {
                            _lastError = ex.ToString();
                            _lastErrorCode = 3;
                            log.Error( "Error checking reponse: " + ex.ToString() );
                        }
                    }
                    else {
                        _lastError = wex.Message;
                        _lastErrorCode = 3;
                        log.Error( "No web exception reponse." );
                    }
                }
                else {
                    _lastError = wex.Message;
                    _lastErrorCode = 3;
                }
                // Every WebException is logged, whatever branch filled the error fields.
                log.Error( wex );
            }
            catch ( Exception ex ) {
                _lastError = ex.Message;
                _lastErrorCode = 2;
                log.Error( ex );
            }
            finally {
                // The response is closed on every path, including the early return of a parsed
                // document, so the connection is released.
                if ( webResponse != null ) {
                    webResponse.Close();
                }
            }
            // Only failed requests reach this point, because every success returns earlier. The
            // passwords are masked so neither the registrar secret nor a user's appears in the log.
            log.Error( "Last error code: " + _lastErrorCode.ToString() + " Last error: " + _lastError + MaskSecrets( tmp ) );
            log.Error( "Full request: " + MaskSecrets( xmlRequest ) );
            return null;
        }    

        /// <summary>
        /// Replaces every occurrence of the registrar password, and the user password that a
        /// create-user request carries, with asterisks.
        /// </summary>
        private string MaskSecrets( string text ) {
            string password = _mandator.NetucateRegistrarPassword;
            if ( string.IsNullOrEmpty( text ) ) {
                return text;
            }
            // The match is lazy and uses Singleline, so each password element is masked on its own
            // even across line breaks. For example, a password element holding abc becomes the
            // same element holding eight asterisks.
            text = System.Text.RegularExpressions.Regex.Replace( text, "(<ns:password>).*?(</ns:password>)", "$1********$2", System.Text.RegularExpressions.RegexOptions.Singleline );
            // An empty registrar password is skipped because string.Replace throws on an empty
            // search string. Otherwise every raw occurrence of it is masked.
            return string.IsNullOrEmpty( password ) ? text : text.Replace( password, "********" );
        }

        /// <summary>
        /// SecurityElement.Escape turns the characters &lt;, &gt;, &amp;, " and ' into entities so
        /// an argument cannot break the template's XML. A null argument stays null, and
        /// StringBuilder.Replace treats a null replacement as an empty string, so the placeholder
        /// disappears.
        /// </summary>
        private static string EscapeXml( string value ) {
            return value == null ? null : System.Security.SecurityElement.Escape( value );
        }

        /// <summary>
        /// Posts the SOAP request and a binary file as one multipart/related XOP message and
        /// returns the raw multipart response text, or null on failure. The caller must cut the
        /// SOAP envelope out of the text itself. Unlike DoRequest, it does not log the request body
        /// on failure.
        /// </summary>
        private string DoRequestMTOM( string xmlRequest, byte[] dataBytes) {

            _lastError = string.Empty;
            _lastErrorCode = 0;
            WebResponse webResponse = null;

            try {
                // The content ID links the XML's file reference to the binary part below. A fresh
                // GUID per call keeps it unique within the message.
                Guid cid = Guid.NewGuid();
                string fileCid = cid.ToString() + "@veldabex.de";

                // The boundary value itself starts with two dashes. Each delimiter line below adds
                // two more, as the multipart format requires.
                string boundary = "--MIME_boundary" + Guid.NewGuid().ToString();


                WebRequest webRequest = WebRequest.Create( _mandator.NetucateAPIUrl );
                webRequest.Timeout = _requestTimeout;
                webRequest.Method = "POST";
                // The Content-Type header declares the parts as related XOP content with the root
                // part as text/xml. It has to name the same boundary that separates the parts in
                // the body.
                webRequest.ContentType = "Multipart/Related;start-info=\"text/xml\";type=\"application/xop+xml\";boundary=\"" + boundary + "\";charset=UTF-8";

                using ( StreamWriter stW = new StreamWriter( webRequest.GetRequestStream() ) ) {
                    stW.WriteLine( "--" + boundary );
                    stW.WriteLine( "Content-Type: application/xop+xml; charset=utf-8; type=\"text/xml\"" );
                    stW.WriteLine( "" );

                    // In the XML reference the at sign of the content ID is percent-encoded as
                    // %40, as a cid reference requires, while the Content-ID header below keeps
                    // the raw form.
                    xmlRequest = xmlRequest.Replace( "$fileCID$", fileCid.Replace( "@","%40" ) );
                    stW.Write( xmlRequest );
                    stW.WriteLine();
                    stW.WriteLine( "--" + boundary );
                    stW.WriteLine( "Content-Type: application/octet-stream" );
                    stW.WriteLine( string.Format( "Content-ID: <{0}>",fileCid) );
                    stW.WriteLine( "Content-Transfer-Encoding: binary" );
                    stW.WriteLine();
                    // The StreamWriter buffers text, so it must be flushed before raw bytes go
                    // straight to BaseStream. Otherwise the file bytes would land ahead of the
                    // part headers.
                    stW.Flush();

                    Stream os = stW.BaseStream;
                    // A null dataBytes throws here. The general catch records that as code 2 and
                    // the method returns null.
                    os.Write( dataBytes, 0, dataBytes.Length );
                    os.Flush();
                    stW.WriteLine();
                    stW.WriteLine( "--" + boundary + "--" );
                    stW.Flush();
                }

                webResponse = webRequest.GetResponse();

                string multipartReq = string.Empty;
                using ( StreamReader sr = new StreamReader( webResponse.GetResponseStream() ) ) {
                    multipartReq = sr.ReadToEnd();
                }

                // The response is returned whole, MIME boundaries included, because the SOAP
                // envelope is embedded in one of its parts.
                return multipartReq;
            }
            catch ( WebException wex ) {
                // As in DoRequest, the error body is checked for a SOAP fault. An empty body makes
                // XDocument.Parse throw, which records code 3.
                if ( wex.Response != null &&
                    wex.Status == WebExceptionStatus.ProtocolError ) {
                    string resp = new System.IO.StreamReader( wex.Response.GetResponseStream() ).ReadToEnd();
                    try {
                        XDocument documentResponse = XDocument.Parse( resp );
                        CheckResponse( documentResponse );
                    }
                    catch ( Exception ex ) {
                        _lastError = ex.Message;
                        _lastErrorCode = 3;
                        log.Error( "Server Error: " + ex.ToString() );
                    }
                }
                else {
                    _lastError = wex.Message;
                    _lastErrorCode = 3;
                }
                log.Warn( wex );
            }
            catch ( Exception ex ) {
                log.Warn( ex );
                _lastError = ex.Message;
                _lastErrorCode = 2;
            }
            finally {
                if ( webResponse != null ) {
                    webResponse.Close();
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Always returns false, so a caller can record an error and report failure in one return
        /// statement.
        /// </summary>
        private bool SetLastError( string lastError, Int32 lastErrorCode ) {
            _lastError = lastError;
            _lastErrorCode = lastErrorCode;

            return false;
        }

        #region IVirtualClassRoomAPI Members

        /// <summary>
        /// Text of the most recent failure, or empty after a successful request.
        /// </summary>
        public string LastError {
            get {
                return _lastError;
            }
        }

        /// <summary>
        /// Code of the most recent failure, with the meanings listed at _lastErrorCode.
        /// </summary>
        public int LastErrorCode {
            get {
                return _lastErrorCode;
            }
        }

        #region AddUser
        /// <summary>
        /// Creates a remote user under the mandator's customer and returns the new user id. It
        /// returns an empty string when validation or the request fails, and null when the response
        /// has no userid element, so callers should test with string.IsNullOrEmpty.
        /// </summary>
        public string AddUser( IVirtualClassRoomUser netucateUser, string mandatorName ) {
            // Email, first name and surname are all required. A missing one is reported locally as
            // code 303, in the same message form the server uses, and no request is sent.
            if ( string.IsNullOrEmpty( netucateUser.Email ) || string.IsNullOrEmpty( netucateUser.FirstName ) || string.IsNullOrEmpty( netucateUser.Surname ) ) {
                int code = 303;
                string fault = errorCodes.ContainsKey( code ) ? errorCodes[code].ToString() : string.Empty;
                string faultCode = "createUserRequest";
                SetLastError( string.Format( "Request error: {0}. {1}", faultCode, fault ), code );
                log.ErrorFormat( "Vitero error when calling AddUser, at least one of the following user properties is null or empty, but all are required: {0}", Newtonsoft.Json.JsonConvert.SerializeObject( new { netucateUser.Email, netucateUser.FirstName, netucateUser.Surname } ) );
                return string.Empty;
            }

            StringBuilder xmlRequest = LoadRequestXml( "AddUserVitero.xml" );
            xmlRequest.Replace( "$customerID$", _mandator.NetucateCustomerId );
            // A given password is escaped. An empty one is replaced by a fixed literal that is
            // inserted without escaping.
            xmlRequest.Replace("$password$", string.IsNullOrEmpty(netucateUser.Password) ? "<default-password>" : EscapeXml(netucateUser.Password));

            VirtualClassRoomHelper.AddUserElements( xmlRequest, netucateUser, _mandator, mandatorName );

            string netucateId = string.Empty;
            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {

                XNamespace xmlns = "http://www.vitero.de/schema/user";
                // FirstOrDefault returns null if the response holds no userid element in the user
                // namespace.
                netucateId = response.Descendants( xmlns + "userid" ).Select( user => user.Value ).FirstOrDefault();
            }

            return netucateId;
        }
        #endregion

        #region EditUser
        /// <summary>
        /// Updates a remote user by id. The $username$ placeholder is filled with an empty string
        /// and the other user fields are filled from viteroUser. Returns CheckResponse's verdict.
        /// </summary>
        public bool EditUser( IVirtualClassRoomUser viteroUser, string mandatorName ) {
            StringBuilder xmlRequest = LoadRequestXml( "EditUserVitero.xml" );
            xmlRequest.Replace( "$id$", EscapeXml( viteroUser.UserID ) );
            xmlRequest.Replace( "$username$", "" );

            VirtualClassRoomHelper.AddUserElements( xmlRequest, viteroUser, _mandator, mandatorName );

            XDocument response = DoRequest( xmlRequest.ToString() );
            return CheckResponse( response );
        }
        #endregion

        #region GetUserID (by LoginName)
        /// <summary>
        /// Finds a user id by login name by fetching the customer's whole user list and matching
        /// locally. It returns an empty string if the request fails and null if no username
        /// matches.
        /// </summary>
        public string GetUserID( string userName, string mandatorName ) {
            string id = string.Empty;

            StringBuilder xmlRequest = LoadRequestXml( "GetUserListVitero.xml" );
            xmlRequest.Replace( "$customerID$", _mandator.NetucateCustomerId );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/user";
                // Both sides are lowercased, and the login name is lowercased before and after
                // ConvertLoginName, so the comparison ignores case throughout.
                id = response.Descendants( xmlns + "user" ).Where( user => user.Element( xmlns + "username" ).Value.ToLower() == VirtualClassRoomHelper.ConvertLoginName(userName.ToLower(), _mandator, mandatorName).ToLower())
                                                           .Select( user => user.Element( xmlns + "id" ).Value ).FirstOrDefault();
            }

            return id;
        }
        #endregion

        #region Get all Users
        /// <summary>
        /// Returns every user of the mandator's customer as ViteroUser objects, or an empty list
        /// when the request fails.
        /// </summary>
        public List<IVirtualClassRoomUser> GetUsersList() {
            List<IVirtualClassRoomUser> r = new List<IVirtualClassRoomUser>();

            StringBuilder xmlRequest = LoadRequestXml( "GetUserListVitero.xml" );
            xmlRequest.Replace( "$customerID$", _mandator.NetucateCustomerId );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/user";
                foreach ( XElement node in response.Descendants( xmlns + "user" ) ) {
                    // The id, username, first name, surname and email elements are read without
                    // null checks, while title, company, locale and timezone below are set only
                    // when present.
                    ViteroUser user = new ViteroUser( node.Element( xmlns + "id" ).Value, node.Element( xmlns + "username" ).Value, node.Element( xmlns + "firstname" ).Value, node.Element( xmlns + "surname" ).Value, node.Element( xmlns + "email" ).Value );
                    if ( node.Element( xmlns + "title" ) != null ) {
                        user.Title = node.Element( xmlns + "title" ).Value;
                    }
                    if ( node.Element( xmlns + "company" ) != null ) {
                        user.Company = node.Element( xmlns + "company" ).Value;
                    }
                    if ( node.Element( xmlns + "locale" ) != null ) {
                        user.Locale = node.Element( xmlns + "locale" ).Value;
                    }
                    if ( node.Element( xmlns + "timezone" ) != null ) {
                        user.TimeZone = node.Element( xmlns + "timezone" ).Value;
                    }
                    r.Add( user );
                }
            }

            return r;
        }
        #endregion

        /// <summary>
        /// This overload is not supported and always throws NotSupportedException.
        /// </summary>
        public string GetUserID( IVirtualClassRoomUser netucateUser, string mandatorName ) {
            throw new NotSupportedException();
        }

        #region GetUser
        /// <summary>
        /// Fetches one user by id and maps the contact and address elements onto a ViteroUser. It
        /// returns null when the request fails or the response holds no user element.
        /// </summary>
        public IVirtualClassRoomUser GetUser( string userid ) {
            StringBuilder xmlRequest = LoadRequestXml( "GetUserVitero.xml" );
            xmlRequest.Replace( "$userid$", EscapeXml( userid ) );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/user";
                XElement userListingNode = response.Descendants( xmlns + "user" ).FirstOrDefault();
                if ( userListingNode != null ) {
                    string id = userListingNode.Element( xmlns + "id" ).Value;
                    string loginname = userListingNode.Element( xmlns + "username" ).Value;
                    string lastName = userListingNode.Element( xmlns + "surname" ).Value;
                    string firstName = userListingNode.Element( xmlns + "firstname" ).Value;
                    string email = userListingNode.Element( xmlns + "email" ).Value;
                    string company = userListingNode.Element( xmlns + "company" ).Value;
                    string locale = userListingNode.Element( xmlns + "locale" ).Value;
                    string timezone = userListingNode.Element( xmlns + "timezone" ).Value;
                    string phone = userListingNode.Element( xmlns + "phone" ).Value;
                    string fax = userListingNode.Element( xmlns + "fax" ).Value;
                    string mobile = userListingNode.Element( xmlns + "mobile" ).Value;

                    string country = userListingNode.Element( xmlns + "country" ).Value;
                    string zip = userListingNode.Element( xmlns + "zip" ).Value;
                    string city = userListingNode.Element( xmlns + "city" ).Value;
                    string street = userListingNode.Element( xmlns + "street" ).Value;

                    string customerID = userListingNode.Elements( xmlns + "customer" ).Where( customer => customer.Element( xmlns + "customerid" ).Value == _mandator.NetucateCustomerId )
                                                                                       .Select( customer => customer.Element( xmlns + "customerid" ).Value ).FirstOrDefault();

                    // The id passed in is used rather than the id element read above, so the
                    // returned object carries the caller's identifier.
                    ViteroUser user = new ViteroUser( userid, loginname, firstName, lastName, email );
                    user.Company = company;
                    user.Locale = locale;
                    user.TimeZone = timezone;
                    user.Phone = phone;
                    user.Fax = fax;
                    user.Mobile = mobile;

                    user.Country = country;
                    user.Zip = zip;
                    user.City = city;
                    user.Street = street;

                    return user;
                }
            }

            return null;
        }

        #endregion

        #region DeleteUser(by ID)
        /// <summary>
        /// Deletes a remote user by id and returns CheckResponse's verdict.
        /// </summary>
        public bool DeleteUser( string id ) {
            StringBuilder xmlRequest = LoadRequestXml( "DeleteUserVitero.xml" );
            xmlRequest.Replace( "$userid$", EscapeXml( id ) );

            XDocument response = DoRequest( xmlRequest.ToString() );
            return CheckResponse( response );
        }
        #endregion

        #region DeleteUser(by LoginName)
        /// <summary>
        /// Deletes by the object's UserID, not by its login name.
        /// </summary>
        public bool DeleteUser( IVirtualClassRoomUser netucateUser ) {
            return DeleteUser( netucateUser.UserID );
        }
        #endregion

        /// <summary>
        /// Both picture-URL overloads are not supported and always throw NotSupportedException.
        /// </summary>
        public string GetUploadUserPictureURL(string userID) {
            throw new NotSupportedException();
        }

        public string GetUploadUserPictureURL( IVirtualClassRoomUser netucateUser ) {
            throw new NotSupportedException();
        }

        #region Upload Files
        /// <summary>
        /// Uploads a file into the group's folder whose name equals type, ignoring case. It needs a
        /// group-folder request followed by an MTOM upload. It returns the new node id, or -1 when
        /// the folder listing fails, no folder matches, the folder has no node id, the upload fails
        /// or the response envelope is not valid XML.
        /// </summary>
        public int UploadFile( string fileName, byte[] dataBytes, string groupId, string type ) {
            StringBuilder xmlRequest = LoadRequestXml( "GetGroupFolderVitero.xml" );
            xmlRequest.Replace( "$groupid$", EscapeXml( groupId ) );

            XDocument response = DoRequest( xmlRequest.ToString() );

            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/cms";
                // Every folder examined must have a name element. Folders with an empty name are
                // skipped before the case-insensitive comparison.
                XElement folderNode = response.Root.Descendants( xmlns + "folder" ).Where( folder => !string.IsNullOrEmpty( folder.Element( xmlns + "name" ).Value ) && folder.Element( xmlns + "name" ).Value.ToLower().Equals( type.ToLower() ) ).FirstOrDefault();
                if ( folderNode != null ) {
                    XElement nodeId = folderNode.Descendants( xmlns + "nodeid" ).FirstOrDefault();
                    if ( nodeId != null && !string.IsNullOrEmpty( nodeId.Value ) ) {
                        xmlRequest = LoadRequestXml( "UploadFileVitero.xml" );
                        xmlRequest.Replace( "$filename$", EscapeXml( fileName ) );
                        xmlRequest.Replace( "$foldernodeid$", nodeId.Value );

                        // The file goes in its own MIME part, and the template refers to it
                        // through the $fileCID$ placeholder that DoRequestMTOM fills.
                        string multipartRes = DoRequestMTOM( xmlRequest.ToString(), dataBytes );

                        if ( !string.IsNullOrEmpty( multipartRes ) ) {

                            try {
                                int indexOfEnv = multipartRes.IndexOf( "<SOAP-ENV:Envelope" );
                                int indexOfEnvEnd = multipartRes.IndexOf( "</SOAP-ENV:Envelope>" ) + "</SOAP-ENV:Envelope>".Length;
                                multipartRes = multipartRes.Substring( indexOfEnv, indexOfEnvEnd - indexOfEnv );

                                response = XDocument.Parse( multipartRes );

                                xmlns = "http://www.vitero.de/schema/mtom";

                                XElement nodeIDElem = response.Root.Descendants( xmlns + "nodeid" ).Select( n => n ).SingleOrDefault();

                                // The returned node id uses the mtom namespace, not the cms
                                // namespace of the folder listing. A missing or empty node id
                                // gives -1.
                                return nodeIDElem != null && !string.IsNullOrEmpty( nodeIDElem.Value ) ? Convert.ToInt32( nodeIDElem.Value ) : -1;
                            }
                            catch ( XmlException ex ) {
                                log.Error( ex.ToString() );
                            }
                        }
                        return -1;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Deletes a content node, such as one returned by UploadFile, and returns CheckResponse's
        /// verdict.
        /// </summary>
        public bool DeleteFile( int nodeID ) {
            StringBuilder xmlRequest = LoadRequestXml( "DeleteNodeVitero.xml" );
            xmlRequest.Replace( "$nodeid$", nodeID.ToString() );
            XDocument response = DoRequest( xmlRequest.ToString() );

            return CheckResponse( response );
        }
        #endregion

        #region Group
        /// <summary>
        /// Deletes a group by numeric id and returns CheckResponse's verdict.
        /// </summary>
        public bool DeleteGroup( int groupID ) {
            StringBuilder xmlRequest = LoadRequestXml( "DeleteGroupVitero.xml" );
            xmlRequest.Replace( "$groupid$", groupID.ToString() );
            XDocument response = DoRequest( xmlRequest.ToString() );

            return CheckResponse( response );
        }
        #endregion

        #region Activity

        /// <summary>
        /// Returns the room sizes bookable for the activity's group and time window, creating a
        /// group first when the activity has none. The new group id is written back through ref, so
        /// the caller's activity keeps it for AddActivity. An empty list means the size request
        /// failed or listed nothing.
        /// </summary>
        public List<int> GetRoomSizes( ref IVirtualClassRoomActivity virtualClassRoomActivity ) {
            List<int> roomSizes = new List<int>();

            StringBuilder xmlRequest;

            if ( virtualClassRoomActivity.GroupID == null ) {
                xmlRequest = LoadRequestXml( "CreateGroupVitero.xml" );
                // A new GUID is appended to the title so two activities with the same title get
                // separate groups.
                xmlRequest.Replace( "$groupName$", EscapeXml( virtualClassRoomActivity.Title + Guid.NewGuid().ToString() ) );
                xmlRequest.Replace( "$customerid$", _mandator.NetucateCustomerId );

                XDocument response = DoRequest( xmlRequest.ToString() );
                if ( CheckResponse( response ) ) {
                    XNamespace xmlns = "http://www.vitero.de/schema/group";
                    XElement groupIDElement = response.Root.Descendants( xmlns + "groupid" ).FirstOrDefault();
                    if ( groupIDElement != null && !string.IsNullOrEmpty( groupIDElement.Value ) ) {
                        virtualClassRoomActivity.GroupID = Convert.ToInt32( groupIDElement.Value );
                    }
                }
            }

            xmlRequest = LoadRequestXml( "GetBookableRoomsVitero.xml" );
            // If group creation failed, GroupID is still null and ToString on it yields an empty
            // string, so the size request goes out without a group id. A missing Start or End
            // becomes an empty string in the same way.
            xmlRequest.Replace( "$groupid$", virtualClassRoomActivity.GroupID.ToString() );
            xmlRequest.Replace( "$start$", virtualClassRoomActivity.Start.HasValue ? virtualClassRoomActivity.Start.Value.ToString( "yyyyMMddHHmm" ) : string.Empty );
            xmlRequest.Replace( "$end$", virtualClassRoomActivity.End.HasValue ? virtualClassRoomActivity.End.Value.ToString( "yyyyMMddHHmm" ) : string.Empty );

            XDocument response2 = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response2 ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/licence";
                // Each roomsize element must hold an integer. Convert.ToInt32 throws on anything
                // else, and that exception is not caught here.
                IEnumerable<int> sizes = response2.Root.Descendants( xmlns + "roomsize" ).Select( roomsize => Convert.ToInt32( roomsize.Value ) );
                roomSizes.AddRange( sizes.ToList<int>() );
            }

            return roomSizes;
        }

        /// <summary>
        /// Makes sure a booking exists for the activity and stores its id in ActivityID. First it
        /// looks for a booking in the same group and window whose event name equals the title. If
        /// one exists it reuses it and returns true. Otherwise it creates a booking, then creates
        /// three folders under the group's first folder. It returns false when no booking id can be
        /// obtained or the group folder has no usable node id.
        /// </summary>
        public bool AddActivity( ref IVirtualClassRoomActivity virtualClassRoomActivity ) {
            string activityID = string.Empty;

            StringBuilder xmlRequest = LoadRequestXml( "GetBookingByGroupAndDateVitero.xml" );
            xmlRequest.Replace( "$groupid$", virtualClassRoomActivity.GroupID.ToString() );
            xmlRequest.Replace( "$start$", virtualClassRoomActivity.Start.HasValue ? virtualClassRoomActivity.Start.Value.ToString( "yyyyMMddHHmm" ) : string.Empty );
            xmlRequest.Replace( "$end$", virtualClassRoomActivity.End.HasValue ? virtualClassRoomActivity.End.Value.ToString( "yyyyMMddHHmm" ) : string.Empty );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                var activity = virtualClassRoomActivity;
                XNamespace xmlns = "http://www.vitero.de/schema/booking";
                // The title match is exact and case-sensitive, and the booking element is taken as
                // the parent of the matching eventname element.
                XElement activityNode = response.Root.Descendants( xmlns + "eventname" ).Where( booking => booking.Value == activity.Title ).Select( booking => booking.Parent ).FirstOrDefault();
                if ( activityNode != null && activityNode.Element( xmlns + "bookingid" ) != null ) {
                    activityID = activityNode.Element( xmlns + "bookingid" ).Value;
                }
            }

            // Only a brand-new booking gets the folder setup. A reused booking returns before any
            // folder request.
            if ( string.IsNullOrEmpty( activityID ) ) {
                //Add new activity
                xmlRequest = LoadRequestXml( "CreateBookingVitero.xml" );
                xmlRequest.Replace( "$roomsize$", virtualClassRoomActivity.RoomSize.ToString() );
                xmlRequest.Replace( "$start$", virtualClassRoomActivity.Start.HasValue ? virtualClassRoomActivity.Start.Value.ToString( "yyyyMMddHHmm" ) : string.Empty );
                xmlRequest.Replace( "$end$", virtualClassRoomActivity.End.HasValue ? virtualClassRoomActivity.End.Value.ToString( "yyyyMMddHHmm" ) : string.Empty );
                xmlRequest.Replace( "$startbuffer$", virtualClassRoomActivity.StartBuffer.ToString() );
                xmlRequest.Replace( "$endbuffer$", virtualClassRoomActivity.EndBuffer.ToString() );
                xmlRequest.Replace( "$groupid$", virtualClassRoomActivity.GroupID.ToString() );
                xmlRequest.Replace( "$eventname$", EscapeXml( virtualClassRoomActivity.Title ) );

                response = DoRequest( xmlRequest.ToString() );
                if ( CheckResponse( response ) ) {
                    //Try extract Id
                    XNamespace xmlns = "http://www.vitero.de/schema/booking";
                    // SingleOrDefault throws if the response holds more than one bookingid
                    // element.
                    XElement bookingIDElement = response.Root.Descendants( xmlns + "bookingid" ).SingleOrDefault();
                    if ( bookingIDElement != null ) {
                        virtualClassRoomActivity.ActivityID = bookingIDElement.Value;

                        xmlRequest = LoadRequestXml( "GetGroupFolderVitero.xml" );
                        xmlRequest.Replace( "$groupid$", virtualClassRoomActivity.GroupID.ToString() );

                        response = DoRequest( xmlRequest.ToString() );

                        if ( CheckResponse( response ) ) {
                            xmlns = "http://www.vitero.de/schema/cms";
                            // Only the first folder element of the group listing is used as the
                            // parent node.
                            XElement folderNodeId = response.Root.Descendants( xmlns + "folder" ).Select( folder => folder ).FirstOrDefault();
                            if ( folderNodeId != null ) {
                                XElement nodeId = folderNodeId.Element( xmlns + "nodeid" );
                                if ( nodeId != null && !string.IsNullOrEmpty( nodeId.Value ) ) {
                                    // Presentation, Agenda and Welcome are created with display
                                    // types 3, 1 and 5. A failure is logged and the next folder is
                                    // still attempted.
                                    xmlRequest = LoadRequestXml( "CreateFolderVitero.xml" );
                                    xmlRequest.Replace( "$nodeid$", nodeId.Value );
                                    xmlRequest.Replace( "$name$", "Presentation" );
                                    xmlRequest.Replace( "$displaytype$", "3" );

                                    response = DoRequest( xmlRequest.ToString() );
                                    if ( !CheckResponse( response ) ) {
                                        log.Error( "Cannot create presentation folder. Error: " + LastError );
                                    }

                                    xmlRequest = LoadRequestXml( "CreateFolderVitero.xml" );
                                    xmlRequest.Replace( "$nodeid$", nodeId.Value );
                                    xmlRequest.Replace( "$name$", "Agenda" );
                                    xmlRequest.Replace( "$displaytype$", "1" );

                                    response = DoRequest( xmlRequest.ToString() );
                                    if ( !CheckResponse( response ) ) {
                                        log.Error( "Cannot create agenda folder. Error: " + LastError );
                                    }

                                    xmlRequest = LoadRequestXml( "CreateFolderVitero.xml" );
                                    xmlRequest.Replace( "$nodeid$", nodeId.Value );
                                    xmlRequest.Replace( "$name$", "Welcome" );
                                    xmlRequest.Replace( "$displaytype$", "5" );

                                    response = DoRequest( xmlRequest.ToString() );
                                    if ( !CheckResponse( response ) ) {
                                        log.Error( "Cannot create welcome folder. Error: " + LastError );
                                    }

                                    // Reached once the three folder requests have been sent,
                                    // whatever their results, because a failed folder does not
                                    // undo the booking.
                                    return true;
                                }
                            }
                            else {
                                log.Error( "Missing folder group for " + virtualClassRoomActivity.GroupID.ToString() + ". Error: " + LastError );
                            }
                        }
                        else {
                            log.Error( "Cannot get folder group for " + virtualClassRoomActivity.GroupID.ToString() + ". Error: " + LastError );
                        }
                    }
                }
            }
            else {
                // The found booking id is reused, so calling again with the same title, group and
                // window does not create a duplicate booking.
                virtualClassRoomActivity.ActivityID = activityID;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates the booking's times, buffers and event name, then makes sure the group's first
        /// folder has presentation, agenda and welcome subfolders. Folder names are compared
        /// ignoring case, so folders that AddActivity created capitalized count as present. It
        /// returns false if the update fails, the folder listing fails, no folder or node id is
        /// found, or a folder cannot be created.
        /// </summary>
        public bool EditActivity( IVirtualClassRoomActivity virtualClassRoomActivity ) {
            StringBuilder xmlRequest = LoadRequestXml( "UpdateActivityVitero.xml" );
            xmlRequest.Replace( "$bookingid$", EscapeXml( virtualClassRoomActivity.ActivityID ) );
            xmlRequest.Replace( "$start$", virtualClassRoomActivity.Start.HasValue ? virtualClassRoomActivity.Start.Value.ToString( "yyyyMMddHHmm" ) : string.Empty );
            xmlRequest.Replace( "$end$", virtualClassRoomActivity.End.HasValue ? virtualClassRoomActivity.End.Value.ToString( "yyyyMMddHHmm" ) : string.Empty );
            xmlRequest.Replace( "$startbuffer$", virtualClassRoomActivity.StartBuffer.ToString() );
            xmlRequest.Replace( "$endbuffer$", virtualClassRoomActivity.EndBuffer.ToString() );
            xmlRequest.Replace( "$eventname$", EscapeXml( virtualClassRoomActivity.Title ) );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                xmlRequest = LoadRequestXml( "GetGroupFolderVitero.xml" );
                xmlRequest.Replace( "$groupid$", virtualClassRoomActivity.GroupID.ToString() );

                response = DoRequest( xmlRequest.ToString() );

                if ( CheckResponse( response ) ) {
                    XNamespace xmlns = "http://www.vitero.de/schema/cms";
                    XElement folderNode = response.Root.Descendants( xmlns + "folder" ).Select( folder => folder ).FirstOrDefault();
                    if ( folderNode == null ) {
                        log.Error( "Cannot get group folder for group ID " + virtualClassRoomActivity.GroupID.ToString() + ". Error: " + LastError );
                        return false;
                    }

                    XElement nodeId = folderNode.Element( xmlns + "nodeid" );
                    if ( nodeId == null ) {
                        log.Error( "Missing group folder for group ID " + virtualClassRoomActivity.GroupID.ToString() + ". Error: " + LastError );
                        return false;
                    }

                    bool r = true;

                    // Descendants also covers names deeper in the tree, so a matching name at any
                    // depth counts as existing.
                    if ( !folderNode.Descendants( xmlns + "name" ).Any( node => node.Value.ToLower() == "presentation" ) ) {
                        xmlRequest = LoadRequestXml( "CreateFolderVitero.xml" );
                        xmlRequest.Replace( "$nodeid$", nodeId.Value );
                        xmlRequest.Replace( "$name$", "presentation" );
                        xmlRequest.Replace( "$displaytype$", "3" );

                        response = DoRequest( xmlRequest.ToString() );
                        r = CheckResponse( response );
                    }

                    // The method stops at the first folder that cannot be created, so the later
                    // folders are not attempted.
                    if ( !r ) {
                        log.Error( "Cannot create folder presentation. Error: " + LastError );
                        return r;
                    }

                    if ( !folderNode.Descendants( xmlns + "name" ).Any( node => node.Value.ToLower() == "agenda" ) ) {
                        xmlRequest = LoadRequestXml( "CreateFolderVitero.xml" );
                        xmlRequest.Replace( "$nodeid$", nodeId.Value );
                        xmlRequest.Replace( "$name$", "agenda" );
                        xmlRequest.Replace( "$displaytype$", "1" );

                        response = DoRequest( xmlRequest.ToString() );
                        r = CheckResponse( response );
                    }

                    if ( !r ) {
                        log.Error( "Cannot create folder agenda. Error: " + LastError );
                        return r;
                    }

                    if ( !folderNode.Descendants( xmlns + "name" ).Any( node => node.Value.ToLower() == "welcome" ) ) {
                        xmlRequest = LoadRequestXml( "CreateFolderVitero.xml" );
                        xmlRequest.Replace( "$nodeid$", nodeId.Value );
                        xmlRequest.Replace( "$name$", "welcome" );
                        xmlRequest.Replace( "$displaytype$", "5" );

                        response = DoRequest( xmlRequest.ToString() );
                        r = CheckResponse( response );
                    }

                    if ( !r ) {
                        log.Error( "Cannot create folder welcome. Error: " + LastError );
                    }

                    return r;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads a booking by id into a new VirtualClassRoomActivity with its id, title, start, end
        /// and group id. It returns null when the request fails or the response has no booking
        /// element.
        /// </summary>
        public IVirtualClassRoomActivity GetActivity( string activityID ) {

            StringBuilder xmlRequest = LoadRequestXml( "GetActivityVitero.xml" );
            xmlRequest.Replace( "$bookingid$", EscapeXml( activityID ) );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/booking";
                XElement activityNode = response.Root.Descendants( xmlns + "booking" ).SingleOrDefault();
                if ( activityNode != null ) {
                    VirtualClassRoomActivity virtualClassRoomActivity = new VirtualClassRoomActivity()
                    {
                        ActivityID = activityNode.Element( xmlns + "bookingid" ).Value
                    };

                    string start = activityNode.Element( xmlns + "start" ).Value;
                    string end = activityNode.Element( xmlns + "end" ).Value;
                    string title = activityNode.Element( xmlns + "eventname" ).Value;

                    virtualClassRoomActivity.Title = title;
                    // Start and end must be exactly 12 digits in yyyyMMddHHmm form. ParseExact
                    // throws on anything else, and that exception is not caught.
                    virtualClassRoomActivity.Start = DateTime.ParseExact( start, "yyyyMMddHHmm", CultureInfo.InvariantCulture );
                    virtualClassRoomActivity.End = DateTime.ParseExact( end, "yyyyMMddHHmm", CultureInfo.InvariantCulture );
                    virtualClassRoomActivity.GroupID = CommonHelper.GetInt( activityNode.Element( xmlns + "groupid" ).Value, 0 );

                    return virtualClassRoomActivity;
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes the booking and then its group. The group delete is sent only after the booking
        /// delete succeeds, so a failed first step leaves both in place.
        /// </summary>
        private bool internalDeleteActivity( IVirtualClassRoomActivity virtualClassRoomActivity ) {
            StringBuilder xmlRequest = LoadRequestXml( "DeleteBookingVitero.xml" );
            xmlRequest.Replace( "$bookingid$", EscapeXml( virtualClassRoomActivity.ActivityID ) );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {

                xmlRequest = LoadRequestXml( "DeleteGroupVitero.xml" );
                xmlRequest.Replace( "$groupid$", virtualClassRoomActivity.GroupID.ToString() );

                response = DoRequest( xmlRequest.ToString() );

                return CheckResponse( response );
            }

            return false;
        }

        /// <summary>
        /// Looks the booking up to learn its group before deleting both. An empty id, an unknown
        /// booking and a booking without a group each throw instead of returning false.
        /// </summary>
        public bool DeleteActivity( string activityID ) {
            if ( string.IsNullOrEmpty( activityID ) ) {
                throw new System.NullReferenceException( "activityID is not set to an instance." );
            }
            IVirtualClassRoomActivity virtualClassRoomActivity = GetActivity( activityID );

            if ( virtualClassRoomActivity == null ) {
                throw new System.ArgumentException( "Invalid activity ID." );
            }
            else if ( virtualClassRoomActivity.GroupID == null ) {
                throw new System.InvalidOperationException( "Missing group ID for appointment." );
            }

            return internalDeleteActivity( virtualClassRoomActivity );
        }

        /// <summary>
        /// Deletes using the ids the caller already holds, without fetching the booking first. A
        /// null activity, an empty ActivityID or a null GroupID each throw.
        /// </summary>
        public bool DeleteActivity( IVirtualClassRoomActivity virtualClassRoomActivity ) {
            if ( virtualClassRoomActivity == null ) {
                throw new System.NullReferenceException( "virtualClassRoomActivity is not set to an instance." );
            }
            if ( string.IsNullOrEmpty( virtualClassRoomActivity.ActivityID ) ) {
                throw new System.NullReferenceException( "virtualClassRoomActivity.ActivityID is not set to an instance." );
            }
            else if ( virtualClassRoomActivity.GroupID == null ) {
                throw new System.InvalidOperationException( "Missing group ID for appointment." );
            }

            return internalDeleteActivity( virtualClassRoomActivity );
        }
        #endregion

        #region Activity Schedule
        /// <summary>
        /// Editing a schedule is not supported and always throws NotSupportedException.
        /// </summary>
        public bool EditActivitySchedule( VirtualClassRoomActivitySchedule netucateActivitySchedule ) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a session code for the booking and returns it in a new schedule object. The
        /// object is returned even on failure, with SessionCode left unset.
        /// </summary>
        public VirtualClassRoomActivitySchedule GetActivitySchedule( string activityID ) {
            VirtualClassRoomActivitySchedule virtualClassRoomActivitySchedule = new VirtualClassRoomActivitySchedule();

            XNamespace xmlns = "http://www.vitero.de/schema/sessioncode";
            StringBuilder xmlRequest = LoadRequestXml( "CreateBookingSessionCodeVitero.xml" );
            xmlRequest.Replace( "$bookingid$", EscapeXml( activityID ) );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {

                // SingleOrDefault throws if the response holds more than one code element.
                string sessionCode = response.Root.Descendants( xmlns + "code" ).Select( code => code.Value ).SingleOrDefault();
                if ( !string.IsNullOrEmpty( sessionCode ) ) {
                    virtualClassRoomActivitySchedule.SessionCode = sessionCode;
                }
            }

            return virtualClassRoomActivitySchedule;
        }
        #endregion

        #region Register User
        /// <summary>
        /// Adds the user to the group. When isTrainer is set, it sends a second request that
        /// changes the user's group role to 2, and the result then depends on that second request
        /// too.
        /// </summary>
        public bool RegisterUser( string activityID, string userID, string groupID, bool isTrainer, bool isAssistant, bool sendIniviteEmail ) {
            StringBuilder xmlRequest = LoadRequestXml( "AddUserToGroupVitero.xml" );
            xmlRequest.Replace( "$groupid$", EscapeXml( groupID ) );
            xmlRequest.Replace( "$userid$", EscapeXml( userID ) );

            XDocument response = DoRequest( xmlRequest.ToString() );

            if ( CheckResponse( response ) ) {
                if ( isTrainer ) {
                    xmlRequest = LoadRequestXml("ChangeGroupRoleVitero.xml");
                    xmlRequest.Replace("$groupid$", EscapeXml(groupID));
                    xmlRequest.Replace("$userid$", EscapeXml(userID));
                    xmlRequest.Replace("$role$", "2");

                    response = DoRequest(xmlRequest.ToString());
                    return CheckResponse(response);
                }
                return true;

            }

            return false;
        }

        /// <summary>
        /// Removes the user from the booking's group. The extra lookup finds the group from the
        /// booking id, and an unknown booking returns false without a removal request.
        /// </summary>
        public bool UnregisterUser( string activityID, string userID ) {
            IVirtualClassRoomActivity virtualClassRoomActivity = GetActivity( activityID );
            if ( virtualClassRoomActivity != null ) {
                StringBuilder xmlRequest = LoadRequestXml( "UnregisterUserVitero.xml" );
                xmlRequest.Replace( "$groupid$", virtualClassRoomActivity.GroupID.ToString() );
                xmlRequest.Replace( "$userid$", EscapeXml( userID ) );

                XDocument response = DoRequest( xmlRequest.ToString() );
                return CheckResponse( response );
            }

            return false;
        }

        /// <summary>
        /// Lists group members along with their roles: 2 is trainer, 1 is assistant, anything else
        /// is a plain user. Fetches each member in a separate GetUser call. An unknown activity
        /// gives an empty list.
        /// </summary>
        public List<IVirtualClassRoomUser> GetRegisteredUsers( string activityID ) {
            List<IVirtualClassRoomUser> users = new List<IVirtualClassRoomUser>();

            IVirtualClassRoomActivity virtualClassRoomActivity = GetActivity( activityID );
            if ( virtualClassRoomActivity == null ) {
                return users;
            }

            StringBuilder xmlRequest = LoadRequestXml( "GetParticipantsGroupVitero.xml" );
            xmlRequest.Replace( "$groupid$", virtualClassRoomActivity.GroupID.ToString() );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/group";
                // Each participant costs one GetUser request, so a group of N members takes N + 2
                // requests in all, counting the booking lookup and the participant list. A member
                // whose GetUser fails is left out of the list.
                foreach ( XElement node in response.Root.Descendants( xmlns + "participant" ) ) {
                    XElement userIDElement = node.Element( xmlns + "userid" );
                    if ( userIDElement != null ) {
                        IVirtualClassRoomUser user = GetUser( userIDElement.Value );
                        if ( user != null ) {
                            user.UserRoleType = node.Element( xmlns + "role" ).Value == "2" ? VirtualClassRoomUserRoleType.trainer : node.Element( xmlns + "role" ).Value == "1" ? VirtualClassRoomUserRoleType.assistant : VirtualClassRoomUserRoleType.user;
                            users.Add( user );
                        }
                    }
                }
            }

            return users;
        }
        #endregion


        /// <summary>
        /// Lists the bookings of the user's groups where the user's role equals userRoleType. Each
        /// title is "(group name) event name" followed by the formatted time span.
        /// </summary>
        public List<IVirtualClassRoomActivity> GetUserRegistration( string userID, VirtualClassRoomUserRoleType userRoleType, bool includedExpired ) {
            List<IVirtualClassRoomActivity> virtualClassRoomActivities = new List<IVirtualClassRoomActivity>();

            Hashtable ht = new Hashtable();

            StringBuilder xmlRequest = LoadRequestXml( "GetUserRegistrationVitero.xml" );
            xmlRequest.Replace( "$userID$", EscapeXml( userID ) );
            xmlRequest.Replace( "$customerid$", _mandator.NetucateCustomerId );

            // The window runs from the first of last month at 00:00 to the first of the month 60
            // months ahead. "yyyyMM" plus "010000" gives the 12-digit yyyyMMddHHmm form, and both
            // ends use local time.
            xmlRequest.Replace( "$start$", DateTime.Now.AddMonths( -1 ).ToString( "yyyyMM" ) + "010000" );
            xmlRequest.Replace( "$end$", DateTime.Now.AddMonths( 60 ).ToString( "yyyyMM" ) + "010000" );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/booking";
                foreach ( XElement node in response.Descendants( xmlns + "booking" ) ) {

                    string groupName = string.Empty;
                    VirtualClassRoomUserRoleType roleType = VirtualClassRoomUserRoleType.user;

                    string groupId = node.Element( xmlns + "groupid" ).Value;
                    // Group name and role are cached by group id, so each group is fetched only
                    // once per call. If the group request fails, nothing is cached, that booking
                    // gets an empty name and the user role, and the next booking of the same group
                    // tries again.
                    if ( !ht.ContainsKey( groupId ) ) {
                        StringBuilder request = LoadRequestXml( "GetGroupVitero.xml" );
                        request.Replace( "$groupid$", EscapeXml( groupId ) );

                        XDocument groupsResponse = DoRequest( request.ToString() );
                        if ( CheckResponse( groupsResponse ) ) {
                            XNamespace nsGroup = "http://www.vitero.de/schema/group";

                            groupName = groupsResponse.Descendants( nsGroup + "name" ).FirstOrDefault().Value;
                            // The role text of the user's participant entry is cast to the enum
                            // through its integer. When the user has no entry, Convert.ToInt32
                            // receives null and returns 0. SingleOrDefault throws on two entries.
                            roleType = (VirtualClassRoomUserRoleType)Convert.ToInt32( groupsResponse.Descendants( nsGroup + "participant" ).Where( participant => participant.Element( nsGroup + "userid" ).Value == userID ).Select( participant => participant.Element( nsGroup + "role" ).Value ).SingleOrDefault() );

                            ht[groupId] = new Tuple<string, VirtualClassRoomUserRoleType>( groupName, roleType );
                        }
                    }
                    else {
                        groupName = ( (Tuple<string, VirtualClassRoomUserRoleType>)ht[groupId] ).Item1;
                        roleType = ( (Tuple<string, VirtualClassRoomUserRoleType>)ht[groupId] ).Item2;
                    }

                    if ( roleType == userRoleType ) {
                        string start = node.Element( xmlns + "start" ).Value;
                        string end = node.Element( xmlns + "end" ).Value;
                        string title = string.Format( "({0}) {1}", groupName, node.Element( xmlns + "eventname" ) != null ? node.Element( xmlns + "eventname" ).Value : string.Empty );
                        string datetimeFormat = string.Empty;
                        // Comparing the first eight digits detects a same-day booking. That case
                        // renders as " dd.MM.yyyy (HH:mm - HH:mm)", and the other case shows full
                        // date and time on both sides.
                        if ( start.Substring( 0, 8 ).Equals( end.Substring( 0, 8 ) ) ) {
                            datetimeFormat = string.Format( " {0}.{1}.{2} ({3}:{4} - {5}:{6})", start.Substring( 6, 2 ), start.Substring( 4, 2 ), start.Substring( 0, 4 ), start.Substring( 8, 2 ), start.Substring( 10, 2 ), end.Substring( 8, 2 ), end.Substring( 10, 2 ) );
                        }
                        else {
                            datetimeFormat = string.Format( " {0}.{1}.{2} ({3}:{4}) - {5}.{6}.{7} ({8}:{9})", start.Substring( 6, 2 ), start.Substring( 4, 2 ), start.Substring( 0, 4 ), start.Substring( 8, 2 ), start.Substring( 10, 2 ), end.Substring( 6, 2 ), end.Substring( 4, 2 ), end.Substring( 0, 4 ), end.Substring( 8, 2 ), end.Substring( 10, 2 ) );
                        }
                        string bookingID = node.Element( xmlns + "bookingid" ).Value;

                        VirtualClassRoomActivity virtualClassRoomActivity = new VirtualClassRoomActivity() { ActivityID = bookingID, Title = title + datetimeFormat };
                        virtualClassRoomActivities.Add( virtualClassRoomActivity );
                    }

                }
            }

            return virtualClassRoomActivities;
        }


        /// <summary>
        /// Returns a login link for the user carrying a session code valid until one day from now
        /// in local time. It returns an empty string when the request fails, the code is empty, or
        /// the API URL has no "services" segment after its first character.
        /// </summary>
        public string GetLoginURL( string userID ) {
            string loginUrl = string.Empty;

            StringBuilder xmlRequest = LoadRequestXml( "GetLoginURLVitero.xml" );
            xmlRequest.Replace( "$userid$", EscapeXml( userID ) );
            xmlRequest.Replace( "$expiration$", DateTime.Now.AddDays( 1 ).ToString( "yyyyMMddHHmm" ) );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/sessioncode";
                // Last takes the final code element and throws if there is none.
                string sessionCode = response.Descendants( xmlns + "code" ).Last().Value;
                if ( !string.IsNullOrEmpty( sessionCode ) ) {
                    // The URL is cut at the last "services", found ignoring case. For example,
                    // with that segment at index 20, the first 20 characters are kept and
                    // "user/index.htm?code=" plus the code is appended.
                    int indexOfServices = _mandator.NetucateAPIUrl.ToLower().LastIndexOf( "services" );
                    if ( indexOfServices > 0 ) {
                        loginUrl = _mandator.NetucateAPIUrl.Substring( 0, indexOfServices ) + "user/index.htm" + "?code=" + sessionCode;
                    }
                }
            }

            return loginUrl;
        }

        /// <summary>
        /// Returns a join link for the user and booking. It reuses the last session code in the
        /// response, or creates one when there is none. It returns an empty string only when the
        /// first request fails.
        /// </summary>
        public string GetJoinURL( string activityID, string userID ) {
            StringBuilder xmlRequest = LoadRequestXml( "GetJoinURLVitero.xml" );
            xmlRequest.Replace( "$bookingid$", EscapeXml( activityID ) );
            xmlRequest.Replace( "$userid$", EscapeXml( userID ) );

            XDocument response = DoRequest( xmlRequest.ToString() );
            if ( CheckResponse( response ) ) {
                XNamespace xmlns = "http://www.vitero.de/schema/sessioncode";
                // The code element of the last sessioncode entry is read without a null check, so
                // a sessioncode entry without a code element throws.
                string code = response.Descendants( xmlns + "sessioncode" ).Count() > 0 ? response.Descendants( xmlns + "sessioncode" ).Last().Element(xmlns + "code").Value : null;
                if ( string.IsNullOrEmpty( code ) ) {
                    StringBuilder request = LoadRequestXml( "CreateSesssionCodeVitero.xml" );
                    request.Replace( "$userid$", EscapeXml( userID ) );
                    request.Replace( "$bookingid$", EscapeXml( activityID ) );
                    XDocument response2 = DoRequest( request.ToString() );
                    if ( CheckResponse( response2 ) ) {
                        code = response2.Descendants( xmlns + "code" ).Last().Value;
                    }
                }

                // BuildJoinURL is called even when creating a code failed, and a null code then
                // adds nothing after "sessionCode=".
                return BuildJoinURL( code );
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the join link from the mandator's client URL, with a trailing slash added if
        /// missing, followed by "start.htm?sessionCode=" and the code. Without a client URL it
        /// falls back to the API URL cut before its last "services", found ignoring case. It
        /// returns an empty string when neither applies.
        /// </summary>
        public string BuildJoinURL( string sessionCode ) {
            string buildJoinUrl = _mandator.VirtualSessionUrlClient;
            if ( !string.IsNullOrEmpty( buildJoinUrl ) ) {
                if ( !buildJoinUrl.EndsWith( "/" ) ) {
                    buildJoinUrl = buildJoinUrl + "/";
                }

                return buildJoinUrl + "start.htm?sessionCode=" + sessionCode;
            }
            else {

                int indexOfServices = _mandator.NetucateAPIUrl.ToLower().LastIndexOf( "services" );
                if ( indexOfServices > 0 ) {
                    return _mandator.NetucateAPIUrl.Substring( 0, indexOfServices ) + "start.htm" + "?sessionCode=" + sessionCode;
                }

            }

            return string.Empty;
        }

        /// <summary>
        /// Both SetPassword overloads send no request and always report success.
        /// </summary>
        public bool SetPassword( IVirtualClassRoomUser viteroUser, string mandatorName ) {
            return true;
        }

        public bool SetPassword( string loginName, string mandatorName ) {
            return true;
        }


        public void SyncUsers( bool forceWrite ) {
            SyncUsers( false, null );
        }

        /// <summary>
        /// Syncs without progress feedback, through the single-argument overload.
        /// </summary>
        public void SyncUsers() {
            SyncUsers( false );
        }

        /// <summary>
        /// Copies the mandator's database users to the service. It fetches the remote list once,
        /// creates missing users, and edits existing ones whose fields differ or every one when
        /// forceWrite is set. Failed creates and edits are counted and reported in the finish
        /// message, and progress goes to feedback when it is given.
        /// </summary>
        public void SyncUsers( bool forceWrite, WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback ) {
            Int32 total = 0;
            int trySQLTotalCount = 0;
            // Page 1 with Int32.MaxValue rows and the "%" pattern fetches all of the mandator's
            // users in one table. total is an out value that the loop then reuses as a counter.
            DataTable users = BOUser.GetUsersData( _mandator.Id, null, BOUser.SortSpec.CodeNameAsc, 1, Int32.MaxValue, "%", null, null, null, out total, null );

            if ( feedback != null ) {
                OnProgress( 0, _mandator.ResourceString( "BizObject.Netucate.NetucateAPI.GetUserList" ), feedback );
            }
            // Users created during the loop are not added to this list, so a second database row
            // with the same converted login name is treated as missing as well.
            List<IVirtualClassRoomUser> viteroUsers = GetUsersList();

            trySQLTotalCount = 0;
            total = 0;
            foreach ( DataRow userRow in users.Rows ) {
                string loginName = userRow["loginName"].ToString();
                string email = userRow["email"].ToString().Trim();
                string firstName = userRow["firstName"].ToString().Trim();
                string lastName = userRow["lastName"].ToString().Trim();
                string phone = userRow.IsNull( "phone" ) ? string.Empty : userRow["phone"].ToString().Trim();
                string company = userRow.IsNull( "companyAD" ) ? string.Empty : userRow["companyAD"].ToString().Trim();
                string city = userRow.IsNull( "town" ) ? string.Empty : userRow["town"].ToString().Trim();
                string country = userRow.IsNull( "country" ) ? string.Empty : userRow["country"].ToString().Trim();
                string mobile = userRow.IsNull( "mobile" ) ? string.Empty : userRow["mobile"].ToString().Trim();
                string street = userRow.IsNull( "streetname" ) ? string.Empty : userRow["streetname"].ToString().Trim();
                string streetnumber = userRow.IsNull( "streetnumber" ) ? string.Empty : userRow["streetnumber"].ToString().Trim();
                string zip = userRow.IsNull( "zipcode" ) ? string.Empty : userRow["zipcode"].ToString().Trim();
                string title = userRow.IsNull( "title" ) ? string.Empty : userRow["title"].ToString().Trim();
                // A null Language_ID gives "de", 1031 gives "de", 1036 gives "fr_FR", and any
                // other value gives "en".
                string locale = userRow.IsNull( "Language_ID" ) ? "de" : userRow["Language_ID"].ToString() == "1031" ? "de" : userRow["Language_ID"].ToString() == "1036" ? "fr_FR" : "en";
                string mandatorName = userRow.IsNull( "mandator_name" ) ? string.Empty : userRow["mandator_name"].ToString();

                // Matching compares the remote user name with the converted login name, ignoring
                // case.
                IVirtualClassRoomUser virtualClassRoomUser = viteroUsers.Find( u => u.UserName.ToLower() == VirtualClassRoomHelper.ConvertLoginName( loginName, _mandator, mandatorName ).ToLower() );
                if ( virtualClassRoomUser == null ) {
                    // Both names are required for a new remote user. An empty email is replaced
                    // with a fixed fallback address because AddUser rejects an empty email.
                    if ( !string.IsNullOrEmpty( firstName ) && !string.IsNullOrEmpty( lastName ) ) {
                        email = string.IsNullOrEmpty( email ) ? "none@vitero.net" : email;
                        ViteroUser viteroUser = new ViteroUser( string.Empty, loginName, firstName, lastName, email );
                        viteroUser.UserRoleType = VirtualClassRoomUserRoleType.user;
                        viteroUser.Phone = phone;
                        viteroUser.Company = company;
                        viteroUser.City = city;
                        viteroUser.Country = country;
                        viteroUser.Mobile = mobile;
                        viteroUser.Street = ( street + " " + streetnumber ).Trim();
                        viteroUser.Title = title;
                        viteroUser.Zip = zip;
                        viteroUser.Locale = locale;

                        string userID = AddUser( viteroUser, mandatorName );
                        if ( string.IsNullOrEmpty( userID ) ) {
                            trySQLTotalCount++;
                            log.Warn( string.Format( "problems creating user {0}: {1}", viteroUser.UserName, this._lastError ) );
                        }
                    }
                    else {
                        log.Warn( string.Format( "Not possible to add user with loginName {0} because ", loginName ) +
                            ( string.IsNullOrEmpty( firstName ) ? "firstName is empty " : string.Empty ) +
                            ( string.IsNullOrEmpty( lastName ) ? " lastName is empty" : string.Empty ) );
                    }
                }
                else {
                    string concatStreet = ( street + " " + streetnumber ).Trim();
                    // With forceWrite the edit is sent even when no field differs. Each comparison
                    // below both flags the change and copies the database value onto the remote
                    // object.
                    bool modified = forceWrite;

                    if ( !string.IsNullOrEmpty( email ) && virtualClassRoomUser.Email != email ) { modified = true; virtualClassRoomUser.Email = email; }
                    if ( virtualClassRoomUser.UserName != VirtualClassRoomHelper.ConvertLoginName( loginName, _mandator, mandatorName ) ) { modified = true; virtualClassRoomUser.UserName = loginName; }
                    if ( virtualClassRoomUser.FirstName != firstName ) { modified = true; virtualClassRoomUser.FirstName = firstName; }
                    if ( virtualClassRoomUser.Surname != lastName ) { modified = true; virtualClassRoomUser.Surname = lastName; }
                    if ( virtualClassRoomUser.Email != email ) { modified = true; virtualClassRoomUser.Email = email; }
                    if ( virtualClassRoomUser.Phone != phone ) { modified = true; virtualClassRoomUser.Phone = phone; }
                    if ( virtualClassRoomUser.Company != company ) { modified = true; virtualClassRoomUser.Company = company; }
                    if ( virtualClassRoomUser.City != city ) { modified = true; virtualClassRoomUser.City = city; }
                    if ( virtualClassRoomUser.Country != country ) { modified = true; virtualClassRoomUser.Country = country; }
                    if ( virtualClassRoomUser.Mobile != mobile ) { modified = true; virtualClassRoomUser.Mobile = mobile; }
                    if ( virtualClassRoomUser.Street != concatStreet ) { modified = true; virtualClassRoomUser.Street = concatStreet; }
                    if ( virtualClassRoomUser.Zip != zip ) { modified = true; virtualClassRoomUser.Zip = zip; }
                    if ( virtualClassRoomUser.Title != title ) { modified = true; virtualClassRoomUser.Title = title; }
                    if ( virtualClassRoomUser.Locale != locale ) { modified = true; virtualClassRoomUser.Locale = locale; }

                    // EditUser is called only when something changed or a write is forced. A
                    // failure is counted but does not stop the loop.
                    if ( modified && !EditUser( virtualClassRoomUser, mandatorName ) ) {
                        trySQLTotalCount++;
                        log.Warn( string.Format( "problems editing user {0}: {1}", virtualClassRoomUser.UserName, this._lastError ) );
                    }
                }

                total++;
                // Progress is reported every 10 rows. For example, at 30 of 120 rows it is (100.0
                // × 30) / 120 = 25 percent.
                if ( total % 10 == 0 && feedback != null ) {
                    OnProgress( (int)( ( 100.0 * total ) / users.Rows.Count ), _mandator.ResourceString( "BizObject.Netucate.NetucateAPI.CreateUpdateUsers" ), feedback );
                }
            }

            if ( feedback != null ) {
                OnProgress( 0, _mandator.ResourceString( "BizObject.Netucate.NetucateAPI.DeleteUsers" ), feedback );
            }

            total = 0;
            if ( feedback != null ) {
                // The count of failed creates and edits selects the finish message, and the count
                // is inserted into the warning text.
                if ( trySQLTotalCount > 0 ) {
                    OnFinish( string.Format( _mandator.ResourceString( "BizObject.Netucate.NetucateAPI.SyncDoneWithWarningsErrors" ), trySQLTotalCount ), null, feedback );
                }
                else {
                    OnFinish( _mandator.ResourceString( "BizObject.Netucate.NetucateAPI.SyncDone" ), null, feedback );
                }
            }
        }

        /// <summary>
        /// Long-term operation entry point: runs a user sync with forceWrite false, reporting
        /// through feedback.
        /// </summary>
        public override void Run( LongTermOperationFeedbackDelegate feedback ) {
            SyncUsers( false, feedback );
        }

        /// <summary>
        /// Returns the group's folder listing as it was received, or null when the request fails.
        /// </summary>
        public XDocument GetGroupFolders( string groupID ) {
            StringBuilder xmlRequest = LoadRequestXml( "GetGroupFolderVitero.xml" );
            xmlRequest.Replace( "$groupid$", EscapeXml( groupID ) );

            XDocument response = DoRequest( xmlRequest.ToString() );

            if ( CheckResponse( response ) ) {
                return response;
            }

            return null;
        }

        /// <summary>
        /// Returns the raw recording-session response for the slot, group and customer, or null on
        /// failure. All four arguments are escaped and inserted as given, so their format must be
        /// what the template expects.
        /// </summary>
        public XDocument GetSessionsRecording( string start, string end, string groupID, string customerID ) {
            StringBuilder xmlRequest = LoadRequestXml( "GetSessionsRecordingVitero.xml" );
            xmlRequest.Replace( "$timeslotstart$", EscapeXml( start ) );
            xmlRequest.Replace( "$timeslotend$", EscapeXml( end ) );
            xmlRequest.Replace( "$groupid$", EscapeXml( groupID ) );
            xmlRequest.Replace( "$customerid$", EscapeXml( customerID ) );

            XDocument response = DoRequest( xmlRequest.ToString() );

            if ( CheckResponse( response ) ) {
                return response;
            }

            return null;
        }

        /// <summary>
        /// Returns the raw per-user recording data for the same four filters, or null on failure.
        /// </summary>
        public XDocument GetSessionUsersRecording( string start, string end, string groupID, string customerID ) {
            StringBuilder xmlRequest = LoadRequestXml( "GetSessionUsersRecordingVitero.xml" );
            xmlRequest.Replace( "$timeslotstart$", EscapeXml( start ) );
            xmlRequest.Replace( "$timeslotend$", EscapeXml( end ) );
            xmlRequest.Replace( "$groupid$", EscapeXml( groupID ) );
            xmlRequest.Replace( "$customerid$", EscapeXml( customerID ) );

            XDocument response = DoRequest( xmlRequest.ToString() );

            if ( CheckResponse( response ) ) {
                return response;
            }

            return null;
        }

        /// <summary>
        /// Uploads a user picture whose content travels as text in the $file$ placeholder, escaped
        /// like the other arguments. A null or empty type sends "0".
        /// </summary>
        public bool UploadUserPicture ( string userID, string filename, string file, string type = null ) {
            StringBuilder xmlRequest = LoadRequestXml( "UploadAvatarVitero.xml" );
            xmlRequest.Replace( "$userid$", EscapeXml( userID ) );
            xmlRequest.Replace( "$filename$", EscapeXml( filename ) );
            xmlRequest.Replace( "$file$", EscapeXml( file ));
            xmlRequest.Replace( "$type$", string.IsNullOrEmpty(type) ? "0" : EscapeXml( type ) );

            XDocument response = DoRequest( xmlRequest.ToString() );

            return CheckResponse( response );
        }

        #endregion

    }
}
