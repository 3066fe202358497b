/*
 * Sends delivery updates to a SOAP web service through the generated proxy held in ees, which is
 * configured with a URL and a system name. OrderItemActivityUpdate makes one addOrderItemActivity
 * call per table row. ServiceOrdersUpdate folds all rows into a single serviceOrders call with one
 * recipient, one signature and one completion time. Both turn a timestamp column plus a minute
 * offset column into a DateTime through GetLocalDateTimeKindFromString. Most failures are logged
 * or returned as a message string rather than thrown, and SOAP faults that carry a detail element
 * are reduced to an error code and message.
 */
using System;
using System.Collections;
using System.Web.Services.Protocols;
using System.Xml;

using System.Data;
using System.Net;
using System.Web.Services;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// A SOAP over HTTP client that the service uses to communicate with
    /// the Enterprise Endpoint Web Service.
    /// </summary>
    public class CardinalWebServiceClient : HostContact
    {
        /// <summary>
        /// Static and shared by every instance; the Log property and the direct _log calls reach
        /// this same logger.
        /// </summary>
        private static readonly notLog4Net _log = new notLog4Net(typeof(CardinalWebServiceClient));
        /// <summary>
        /// Generated SOAP proxy created in the constructor; its Url decides where both update
        /// methods send, and WebServiceURL reads and writes it directly.
        /// </summary>
        private WebReference.EnterpriseEndpointService ees;

        /// <summary>
        /// Sent as arg1 of each order item activity call; it stays null until an UpdateSettings
        /// overload or the SystemName setter assigns it.
        /// </summary>
        private string strSystemName;

        private static notLog4Net Log
        {
            get
            {
                return _log;
            }
        }
        public string SystemName
        {
            get
            {
                return this.strSystemName;
            }
            set
            {
                this.strSystemName = value;
            }
        }
        public string WebServiceURL
        {
            get
            {
                return this.ees.Url;
            }
            set
            {
                // A URL assignment that throws is logged and swallowed, so the previous URL stays
                // in place and the caller gets no signal that the change failed.
                try
                {
                    this.ees.Url = value;
                }
                catch (WebException ex)
                {
                    _log.Error("CardinalWebServiceClient", ex);
                }
                catch (Exception ex)
                {
                    _log.Error("CardinalWebServiceClient", ex);
                }
            }
        }

        /// <summary>
        /// The proxy has to exist before Initialize or any setter runs, because WebServiceURL
        /// dereferences ees.
        /// </summary>
        public CardinalWebServiceClient()
        {
            this.ees = new WebReference.EnterpriseEndpointService();
            this.Initialize();
        }
        

        private void Initialize()
        {
        }

        /// <summary>
        /// Updates the connection settings of the web service client.
        /// </summary>
        /// <param name="strUsername">The username.</param>
        /// <param name="strPassword">The password.</param>
        /// <param name="objUpdateTime">The last update time.</param>
        /// <param name="intTier1Attempts">The tier 1 attempts.</param>
        /// <param name="intTier2Attempts">The tier 2 attempts.</param>
        /// <param name="intTier3Attempts">The tier 3 attempts.</param>
        /// <param name="intTier1MinuteDelay">The minute delay for tier 1.</param>
        /// <param name="intTier2MinuteDelay">The minute delay for tier 2.</param>
        /// <param name="intTier3MinuteDelay">The minute delay for tier 3.</param>
        /// <param name="intTierDefaultDelay">The default tier delay.</param>
        /// <param name="strURL">The URL.</param>
        /// <param name="strSystemName">The name of the remote system.</param>
        public void UpdateSettings(string strUsername, string strPassword, DateTime objUpdateTime, int intTier1Attempts, int intTier2Attempts, int intTier3Attempts, int intTier1MinuteDelay, int intTier2MinuteDelay, int intTier3MinuteDelay, int intTierDefaultDelay, string strURL, string strSystemName)
        {
            // The ten connection and retry values go through the inherited overload first; only
            // after that are the URL and system name set here.
            this.UpdateSettings(strUsername, strPassword, objUpdateTime, intTier1Attempts, intTier2Attempts, intTier3Attempts, intTier1MinuteDelay, intTier2MinuteDelay, intTier3MinuteDelay, intTierDefaultDelay);
            // Both assignments share one try, so if setting the URL throws, SystemName keeps its
            // old value and the error is only logged.
            try
            {
                this.ees.Url = strURL;
                this.SystemName = strSystemName;
            }
            
            catch (WebException ex)
            {
                _log.Error("CardinalWebServiceClient", ex);
            }  
            catch (Exception ex)
            {
                _log.Error("CardinalWebServiceClient", ex);
            }
        }

        /// <summary>
        /// Reads both values from configuration and turns a missing setting into an empty string
        /// rather than null.
        /// </summary>
        public override void UpdateSettings()
        {
            this.WebServiceURL = Configuration.GetSetting("WebServiceURL") ?? "";
            this.SystemName = Configuration.GetSetting("SystemName") ?? "";
        }


        /// <summary>
        /// Sends one SOAP call per row. A failing row is logged and the remaining rows still run.
        /// The result is the last failure, and empty when every row succeeded or the table has no
        /// rows.
        /// </summary>
        public string OrderItemActivityUpdate(string strActivity, System.Data.DataTable dtCardinal)
        {
            // Each failing row overwrites this, so earlier failures survive only in the log.
            string strRet = "";

            foreach (DataRow dr in dtCardinal.Rows)
            {
                try
                {
                    WebReference.addOrderItemActivity addItem = new WebReference.addOrderItemActivity();
                    WebReference.orderItemActivity item = new WebReference.orderItemActivity();
                    item.activity = strActivity;
                    item.lineNumber = dr["lineNumber"].ToString();
                    // The offset column holds minutes. A date that fails to parse throws here and
                    // is caught by the general catch, which fails only this row.
                    item.effectiveDatetime = this.GetLocalDateTimeKindFromString(dr["effectiveDatetime"].ToString(), dr["TimeStampOffset"].ToString());
                    item.effectiveDatetimeSpecified = true;
                    // Scanned is read only when both scanned and ScanTime are present. The value
                    // must be an integer string: "0" gives false and any other integer, such as
                    // "1", gives true. A non-integer value throws and fails the row.
                    if (!dr.IsNull("scanned") && !dr.IsNull("ScanTime")) 
                        item.scanned = Convert.ToBoolean(int.Parse(dr["scanned"].ToString()));
                    else
                        item.scanned = false;
                    item.scannedSpecified = true;

                    // Default to service level of "ITEM".
                    if (!string.IsNullOrEmpty(dr["palletNumber"].ToString().Trim()))
                    {
                        // palletNumber is not null, so look for the ManualScan indicator.
                        int scanMethod = -1;

                        // PALLET is chosen only when palletNumber is non-blank and ManualScan
                        // parses to exactly 2. A blank pallet, a non-numeric ManualScan or any
                        // other number gives ITEM, so palletNumber "P1" with ManualScan "1" is
                        // still ITEM.
                        if (int.TryParse(dr["ManualScan"].ToString(), out scanMethod))
                        {
                            // If it's manual scanned, see if we should indicate a whole pallet was found
                            // or just one item.
                            if (scanMethod == 2)
                                item.serviceLevel = "PALLET";
                            else
                                item.serviceLevel = "ITEM";
                        }
                        else
                            item.serviceLevel = "ITEM";
                    }
                    else
                        item.serviceLevel = "ITEM";

                    addItem.arg0 = item;
                    addItem.arg1 = this.SystemName;
                    // One network call per row with no batching, so a failure here affects only
                    // the current row.
                    ees.addOrderItemActivity(addItem);
                }
                catch (WebException ex)
                {
                    Log.Error(ex.Message, ex);
                    strRet = ex.Message;
                }
                catch (System.Web.Services.Protocols.SoapException ex)
                {
                    // SOAP faults get their own catch so that their detail element can be read for
                    // a structured error code.
                    Log.Error(ex.Message, ex);

                    string strCode = ex.Code.Name;

                    // A fault without a detail element gives its message, and the next row is sent.
                    if (ex.Detail == null)
                    {
                        strRet = ex.Message;
                        continue;
                    }

                    // When using wsdl.exe to import the EmobileService.wsdl file, the 
                    // returned exception object is not strongly typed.  So we must manually
                    // load the details into an XmlDocument and parse manually.
                    XmlDocument doc = new XmlDocument();
                    // With no resolver set, loading the fault XML does not fetch external DTDs or
                    // entities.
                    doc.XmlResolver = null;

                    // Load the outer XML of the element...
                    doc.LoadXml(ex.Detail.OuterXml);

                    XmlNamespaceManager xnm = new XmlNamespaceManager(doc.NameTable);
                    xnm.AddNamespace("ns2", "http://webservice.emobile.airversent.com/");

                    // The path is relative to the document, so it matches only when the root
                    // element is an un-namespaced detail whose child is the prefixed exception
                    // element. The errorCode, detail and message children below are then looked up
                    // in no namespace.
                    XmlNode nEx = doc.SelectSingleNode("detail/ns2:EMobileServiceException", xnm);

                    if (nEx != null)
                    {
                        XmlNode nCode = null;
                        string strErrorCode = "";
                        string strErrorDetail = "";
                        string strErrorMessage = "";

                        nCode = nEx.SelectSingleNode("errorCode", xnm);

                        if (nCode != null)
                        {
                            strErrorCode = nCode.InnerText;
                        }
                        nCode = nEx.SelectSingleNode("detail", xnm);

                        if (nCode != null)
                        {
                            strErrorDetail = nCode.InnerText;
                        }
                        nCode = nEx.SelectSingleNode("message", xnm);

                        if (nCode != null)
                        {
                            strErrorMessage = nCode.InnerText;
                        }

                        // Code and message are joined by a space. For example, code "E1" and
                        // message "Bad line" give "E1 Bad line", and when both are missing the
                        // result is a single space.
                        strRet = strErrorCode + " " + strErrorMessage;
                    }
                    else
                        strRet = ex.Detail.OuterXml;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message, ex);
                    strRet = ex.Message;
                }
            }

            return strRet;
        }

        /// <summary>
        /// Combines every usable row into one serviceOrders call. Each invoice named by a row
        /// becomes an order with one item, and the first POD name, signature image and signature
        /// refusal code found across the rows describe the single recipient. Rows or invoices that
        /// throw while they are built are dropped without logging. Returns empty on success or when
        /// no order was built; otherwise it returns the fault or exception text.
        /// </summary>
        public string ServiceOrdersUpdate(System.Data.DataTable dtCardinal)
        {
            string strRet = "";
            // These four are filled by the first row that supplies each of them and are then kept,
            // so later rows cannot override them.
            string strTotalPOD = null;
            string strSignature = null;
            string strSignatureStopCode = null;
            string strSignatureStopReason = null;

            try
            {
                ArrayList alSrvOrder = new ArrayList();
                WebReference.recipient r = new WebReference.recipient();
                WebReference.serviceOrders so = new WebReference.serviceOrders();

                foreach (DataRow dr in dtCardinal.Rows)
                {
                    try
                    {
                        // If the StopStatusCode starts with "CH", it represents
                        // a signature refusal and should be grabbed here.
                        if (!dr.IsNull("StopStatusCode") && string.IsNullOrEmpty(strSignatureStopCode)
                             && dr["StopStatusCode"].ToString().StartsWith("CH"))
                        {
                            // Replace removes every "CH", not only the prefix, so "CH12" gives
                            // "12".
                            strSignatureStopCode = dr["StopStatusCode"].ToString().Replace("CH", "");
                            strSignatureStopReason = dr["StopStatusComment"].ToString();
                        }

                        // Rows whose description lacks "Invoice:" reach the continue below and
                        // build no order.
                        string strRefNumber = dr["description"].ToString();
                        string strFullASNBarcode = dr["fullASNBarcode"].ToString();

                        // Characters 10 and 11 of the ASN barcode become the prefix of every order
                        // number from this row. A barcode shorter than 12 characters throws here,
                        // and the empty outer catch silently drops the row.
                        string strBDandCD = strFullASNBarcode.Substring(10, 2);
                        string[] strIvs = null;

                        if (strRefNumber.Contains("Invoice:"))
                        {
                            // Takes the text from index 8 up to the first comma, which assumes the
                            // description begins with "Invoice:". For "Invoice: 12345, more" the
                            // comma is at index 14, giving " 12345" and, after trimming, "12345".
                            // A description with no comma gives a negative length and drops the
                            // row.
                            string strTmpIvs = strRefNumber.Substring(8, strRefNumber.IndexOf(',') - 8).Trim();

                            // If there is an MULTI in the refnumber, then we need to go to the
                            // invoices metadata and scrub it for invoices.
                            if (strTmpIvs == "MULTI")
                            {
                                string strInvs = dr["invoices"].ToString();

                                // A MULTI row uses the comma-separated invoices column when its
                                // trimmed value has at least seven characters. The entries are not
                                // trimmed, so "111, 222" yields "111" and " 222". Shorter values
                                // fall back to the barcode from index 13 onward.
                                if (strInvs.Trim().Length >= 7)
                                {
                                    strIvs = strInvs.Split(new char[] { ',' });
                                }
                                else
                                {
                                    strIvs = new string[] { strFullASNBarcode.Substring(13) };
                                }
                            }
                            else
                            {
                                strIvs = new string[] { strTmpIvs };
                            }

                        }
                        else
                            continue;

                        // Each invoice has its own try, so one bad invoice does not stop the rest
                        // of the row.
                        if (strIvs != null)
                        {
                            foreach (string strIv in strIvs)
                            {
                                try
                                {
                                    // The order number is the two barcode characters plus the
                                    // invoice; prefix "AB" and invoice "12345" give "AB12345".
                                    WebReference.orderService o = new WebReference.orderService();
                                    WebReference.orderItemService i = new WebReference.orderItemService();
                                    // Add the ordernumber and order item number.
                                    o.orderNumber = strBDandCD + strIv;

                                    // Add the service item items.
                                    if (!dr.IsNull("scanned") && !dr.IsNull("ScanTime"))
                                    {
                                        // A scanned row always counts as accepted. The cast below
                                        // needs the Scanned column to hold a boxed int; any other
                                        // type throws, and the empty catch drops the invoice.
                                        i.acceptedQuantity = 1;

                                        if ((int)dr["Scanned"] == 0)
                                        {
                                            i.scanned = false;
                                        }
                                        else
                                        {
                                            i.scanned = true;
                                        }
                                    }
                                    else
                                    {
                                        // An unscanned row that has a parcel status is rejected
                                        // with quantity 0. A status starting with "CH" supplies
                                        // the reason and comment, and any other status uses the
                                        // fixed reason below. Without a status the item is still
                                        // accepted.
                                        if (!dr.IsNull("ParcelStatusCode"))
                                        {
                                            // If the code starts with a "CH"
                                            if (dr["ParcelStatusCode"].ToString().StartsWith("CH"))
                                            {
                                                // Strip off the CH...
                                                i.reasonCode = dr["ParcelStatusCode"].ToString().Replace("CH", "");
                                                i.note = dr["ParcelStatusComment"].ToString();
                                            }
                                            else
                                                i.reasonCode = "001565"; // Unable to locate parcel.

                                            i.acceptedQuantity = 0;
                                        }
                                        else
                                        {
                                            i.acceptedQuantity = 1;
                                        }
                                        i.scanned = false;
                                    }
                                    i.scannedSpecified = true;
                                    i.acceptedQuantitySpecified = true;
                                    // Expected quantity is always 1 because each order carries
                                    // exactly one item.
                                    i.expectedQuantity = 1;
                                    i.expectedQuantitySpecified = true;
                                    i.lineNumber = dr["lineNumber"].ToString();

                                    // Only the first non-empty POD and signature across all rows
                                    // are kept, since together they describe the batch's single
                                    // recipient.
                                    if (string.IsNullOrEmpty(strTotalPOD) && !dr.IsNull("POD"))
                                    {
                                        strTotalPOD = dr["POD"].ToString();
                                    }

                                    if (string.IsNullOrEmpty(strSignature) && !dr.IsNull("SignatureImage"))
                                    {
                                        strSignature = dr["SignatureImage"].ToString();
                                    }
                                    // Same pallet rule as in OrderItemActivityUpdate, but using
                                    // the enum values and the Specified flags the proxy types
                                    // carry.
                                    if (!string.IsNullOrEmpty(dr["palletNumber"].ToString().Trim()))
                                    {
                                        int scanMethod = -1;

                                        if (int.TryParse(dr["ManualScan"].ToString(), out scanMethod))
                                        {
                                            if (scanMethod == 2)
                                            {
                                                i.serviceLevel = WebReference.serviceLevelTypes.PALLET;
                                                i.serviceLevelSpecified = true;
                                            }
                                            else
                                            {
                                                i.serviceLevel = WebReference.serviceLevelTypes.ITEM;
                                                i.serviceLevelSpecified = true;
                                            }
                                        }
                                        else
                                        {
                                            i.serviceLevel = WebReference.serviceLevelTypes.ITEM;
                                            i.serviceLevelSpecified = true;
                                        }
                                    }
                                    else
                                    {
                                        i.serviceLevel = WebReference.serviceLevelTypes.ITEM;
                                        i.serviceLevelSpecified = true;
                                    }

                                    o.orderItemService = new WebReference.orderItemService[] { i };

                                    // The order is added only after its item is complete, so any
                                    // exception above skips just this invoice.
                                    alSrvOrder.Add(o);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                WebReference.serviceOrdersResponse w = null;
                string strFirstName = "";
                string strLastName = "";

                // The POD name is split at its first space: "Mary Ann Smith" gives first name
                // "Mary" and last name "Ann Smith", and a single word fills only the first name.
                if (!string.IsNullOrEmpty(strTotalPOD))
                {
                    if (strTotalPOD.Contains(" "))
                    {
                        strFirstName = strTotalPOD.Substring(0, strTotalPOD.IndexOf(" ")).Trim();
                        strLastName = (strTotalPOD.Substring(strFirstName.Length)).Trim() ?? "";
                    }
                    else
                    {
                        strFirstName = strTotalPOD.Trim();
                    }
                }

                // An empty first or last name is replaced by "."; a POD of "Smith" is sent as
                // first name "Smith" and last name ".".
                if (string.IsNullOrEmpty(strFirstName))
                {
                    strFirstName = ".";
                }
                if (string.IsNullOrEmpty(strLastName))
                {
                    strLastName = ".";
                }
                r.firstName = strFirstName;
                r.lastName = strLastName;

                byte[] bytSignatureImage = null;
                WebReference.signature s = new WebReference.signature();

                if (!string.IsNullOrEmpty(strSignature))
                {
                    ImageHandler imgHandler = new ImageHandler();
                    // The stored signature text is converted to a JPEG byte array by
                    // ImageHandler.SVGtoJPG1bpp.
                    bytSignatureImage = imgHandler.SVGtoJPG1bpp(strSignature);
                }


                // A signature image takes precedence. The refusal code and its comment are
                // attached to the recipient only when no image was produced.
                if (bytSignatureImage != null)
                {
                    s.content = bytSignatureImage;
                    s.format = WebReference.imageFormats.JPG;
                    s.formatSpecified = true;
                }
                else if (!string.IsNullOrEmpty(strSignatureStopCode))
                {
                    r.signatureReasonCode = strSignatureStopCode;
                    r.note = strSignatureStopReason;
                }

                // The signature object is attached even when it is empty, with no content or
                // format set.
                r.signature = s;

                // When no orders were built, no call is made and the method returns an empty
                // string, just as it does on success.
                if (alSrvOrder.Count > 0)
                {
                    WebReference.orderService[] os = new WebReference.orderService[alSrvOrder.Count];
                    alSrvOrder.CopyTo(os);
                    so = new WebReference.serviceOrders();
                    so.arg0 = os;
                    so.arg1 = r;
                    // Completion time and offset come from the table's first row, even if that row
                    // was itself skipped.
                    so.arg3 = this.GetLocalDateTimeKindFromString(dtCardinal.Rows[0]["CompletedTime"].ToString(),
                        dtCardinal.Rows[0]["TimeStampOffset"].ToString());
                    so.arg3Specified = true;

                    // The response is stored but not inspected; success shows only as the empty
                    // return value.
                    w = ees.serviceOrders(so);
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                string strCode = ex.Code.Name;

                // A fault without a detail element gives its message.
                if (ex.Detail == null)
                {
                    return ex.Message;
                }

                // When using wsdl.exe to import the EmobileService.wsdl file, the 
                // returned exception object is not strongly typed.  So we must manually
                // load the details into an XmlDocument and parse manually.
                XmlDocument doc = new XmlDocument();
                // This is the same parsing as in OrderItemActivityUpdate: the fault detail is
                // loaded without a resolver and reduced to a code and message.
                doc.XmlResolver = null;

                // Load the outer XML of the element...
                doc.LoadXml(ex.Detail.OuterXml);

                XmlNamespaceManager xnm = new XmlNamespaceManager(doc.NameTable);
                xnm.AddNamespace("ns2", "http://webservice.emobile.airversent.com/");

                XmlNode nEx = doc.SelectSingleNode("detail/ns2:EMobileServiceException", xnm);

                if (nEx != null)
                {
                    XmlNode nCode = null;
                    string strErrorCode = "";
                    string strErrorDetail = "";
                    string strErrorMessage = "";

                    nCode = nEx.SelectSingleNode("errorCode", xnm);

                    if (nCode != null)
                    {
                        strErrorCode = nCode.InnerText;
                    }
                    nCode = nEx.SelectSingleNode("detail", xnm);

                    if (nCode != null)
                    {
                        strErrorDetail = nCode.InnerText;
                    }
                    nCode = nEx.SelectSingleNode("message", xnm);

                    if (nCode != null)
                    {
                        strErrorMessage = nCode.InnerText;
                    }

                    strRet = strErrorCode + " " + strErrorMessage;
                }
                else
                    strRet = ex.Detail.OuterXml;
            }
            catch (Exception ex)
            {
                // Other exceptions, such as a first-row CompletedTime that fails to parse, are
                // logged and their message is returned.
                Log.Error(ex.Message, ex);
                strRet = ex.Message;
            }

            return strRet;
        }

        /// <summary>
        /// The offset is in minutes and is appended as a signed hh:mm. For example, -90 gives
        /// "-01:30", 330 gives "+05:30", and -300 gives "-05:00". An empty or non-numeric offset
        /// leaves the string unchanged.
        /// </summary>
        public DateTime GetLocalDateTimeKindFromString(string stringDateToParse, string offset)
        {
           
            // A null, empty or non-numeric offset skips the suffix, and the string is parsed as it
            // stands.
            if(!string.IsNullOrEmpty(offset))
            {
                int offsetMinute;

                if (int.TryParse(offset, out offsetMinute))
                {
                    // Integer division truncates toward zero, so for -90 the hour part is -1 and
                    // the remainder is -30. Both are made positive, and the sign comes from
                    // offsetMinute alone.
                    int minuteDriftOffset = Math.Abs(offsetMinute % 60);
                    int hourDriftOffset = offsetMinute / 60;

                    string offsetMinuteAsStr = string.Format("{0}{1}:{2}", offsetMinute < 0 ? "-" : "+", Math.Abs(hourDriftOffset).ToString().PadLeft(2, '0'), minuteDriftOffset.ToString().PadLeft(2, '0'));
                    // With an offset suffix, DateTime.Parse converts the instant to the machine's
                    // local time and returns it with Kind Local. For example, "10:00" with offset
                    // 0 becomes "10:00+00:00" and comes back as the local clock time of that UTC
                    // instant.
                    stringDateToParse += offsetMinuteAsStr;

                   
                }
            }
           
            return this.GetLocalDateTimeKindFromString(stringDateToParse);
        }
        /// <summary>
        /// Parses with the current culture and throws FormatException on text it cannot read; the
        /// callers in this class rely on their own catch blocks for that.
        /// </summary>
        public DateTime GetLocalDateTimeKindFromString(string stringDateToParse)
        {
            DateTime objParsedDate = DateTime.Parse(stringDateToParse);

            //If the date is not local, make is local.  We assume it knew what it was doing.
            if (objParsedDate.Kind == DateTimeKind.Unspecified)
                objParsedDate = DateTime.SpecifyKind(objParsedDate, DateTimeKind.Local);

            // SpecifyKind only relabels an unspecified time as local without shifting its clock
            // value. Strings with an offset or a UTC marker already come back from Parse as local.
            return objParsedDate;
        }
    }
}
