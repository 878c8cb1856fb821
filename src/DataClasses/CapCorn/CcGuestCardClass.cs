/*
 * Defines the XML shapes for the guest-card plugin, together with helpers that post XML to the
 * server and convert between objects and XML. Configuration and CcGuestCardSetting map the
 * configuration file. Transaction/TicketCheck and Reader/KeepAlive describe the requests, while
 * ccCheckResult and KeepAliveResult describe the replies. ExternalCommunication sends a request
 * and cuts the result element out of the reply. Any failure gives a result of -9999, which callers
 * treat as the server not being reached. XmlSerialization does the conversion with XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ValteLix.DataClasses.CapCorn
{
    #region xml response

    /// <summary>
    /// Server reply to a ticket check; a negative result rejects the card, and -9999 is set locally
    /// by PostDataToServer when no usable reply arrives.
    /// </summary>
    [Serializable(), XmlRoot("ccCheckResult")]
    public class ccCheckResult
    {
        [XmlElement("rslt")]
        public int result { get; set; }
        [XmlElement("srnr")]
        public int serialNumberCc { get; set; }
        [XmlElement("lfdn")]
        public long lfdnUnixTimestamp { get; set; }
        /// <summary>
        /// CheckTicket fills this in with "yyyy-MM-dd HH:mm:ss" locally, but the object is replaced
        /// by the server's reply once a post returns.
        /// </summary>
        [XmlElement("tdat")]
        public string transactionDate { get; set; }
        [XmlElement("dsp1")]
        public string displaytextLine1 { get; set; }
        [XmlElement("dsp2")]
        public string displaytextLine2 { get; set; }
        [XmlElement("info")]
        public string infoText { get; set; }
    }

    #endregion

    #region CcGuestCardConfigClass

    /// <summary>
    /// xml setting
    /// </summary>
    [Serializable(), XmlRoot("configuration")]
    public class Configuration
    {
        [XmlElement("ccGuestCardSetting")]
        public CcGuestCardSetting ccGuestCardSetting { get; set; }
    }

    /// <summary>
    /// xml setting
    /// </summary>
    [Serializable(), XmlRoot("ccGuestCardSetting")]
    public class CcGuestCardSetting
    {
        /// <summary>
        /// When true, the checkpoint id is sent as ccid with pincode 0, instead of CapcornId and
        /// CapcornPinCode.
        /// </summary>
        [XmlElement("SeveralPartners")]
        public bool? SeveralPartners { get; set; }

        [XmlElement("CapcornId")]
        public int ccid { get; set; }
        [XmlElement("CapcornPinCode")]
        public int pinc { get; set; }

        [XmlElement("ServerUrl")]
        public string ServerUrl { get; set; }

        [XmlElement("LogDirectory")]
        public string LogDirectory { get; set; }

        /// <summary>
        /// A missing or empty list means no selling company filter; otherwise the selling company
        /// from the permission or barcode must match one id.
        /// </summary>
        [XmlElement("SellingCompanyIds")]
        public SellingCompanyIds SellingCompanyIds { get; set; }

        /// <summary>
        /// Read only in chip mode, and only when SellingCompanyIds is also configured.
        /// </summary>
        [XmlElement("CashComputerIds")]
        public CashComputerIds CashComputerIds { get; set; }

        /// <summary>
        /// Passed to WebRequest.Timeout, so the value is in milliseconds.
        /// </summary>
        [XmlElement("Timeout")]
        public int Timeout { get; set; }

        [XmlElement("KeepAlive")]
        public int KeepAlive { get; set; }

        [XmlElement("EmergencyTransactionsIntervall")]
        public int EmergencyTransactionsIntervall { get; set; }

        [XmlElement("OfflineTransactionsValidity")]
        public int OfflineTransactionsValidity { get; set; }

        /// <summary>
        /// True selects barcode checking; null or false selects chip checking with the later
        /// release notification.
        /// </summary>
        [XmlElement("CapCornBarcode")]
        public bool? CapCornBarcode { get; set; }

        /// <summary>
        /// Compared with the 2-bit mask field of a barcode, so only values 0 to 3 can ever match.
        /// </summary>
        [XmlElement("MaskNumber")]
        public int maskNo { get; set; }
        /// <summary>
        /// XmlSerializer sets this field to true when the MaskNumber element is present, following
        /// its Specified naming pattern.
        /// </summary>
        [XmlIgnore]
        public bool maskNoSpecified;

        /// <summary>
        /// CheckTicket uses the first character of this number's decimal text as the expected first
        /// character of a barcode.
        /// </summary>
        [XmlElement("BarcodePrefix")]
        public int BarcodePrefix { get; set; }
        [XmlIgnore]
        public bool BarcodePrefixSpecified;
    }

    /// <summary>
    /// xml setting
    /// </summary>
    [Serializable(), XmlRoot("SellingCompanyIds")]
    public class SellingCompanyIds
    {
        [XmlElement("SellingCompany")]
        public List<SellingCompany> SellingCompanyIdList { get; set; }
    }

    /// <summary>
    /// xml setting
    /// </summary>
    [Serializable(), XmlRoot("SellingCompany")]
    public class SellingCompany
    {
        [XmlAttribute("id")]
        public int id { get; set; }
    }

    /// <summary>
    /// xml setting
    /// </summary>
    [Serializable(), XmlRoot("CashComputerIds")]
    public class CashComputerIds
    {
        [XmlElement("CashComputer")]
        public List<CashComputer> CashComputerList { get; set; }
    }

    /// <summary>
    /// xml setting
    /// </summary>
    [Serializable(), XmlRoot("CashComputer")]
    public class CashComputer
    {
        [XmlAttribute("id")]
        public int id { get; set; }
    }
    
    #endregion
    
    #region External Classes

    public static class ExternalCommunication
    {
        /// <summary>
        /// Never returns null: the result starts at -9999, and any exception from connecting,
        /// sending, reading or parsing returns that code along with the exception message.
        /// </summary>
        public static ccCheckResult PostDataToServer(string url, string xml, int timeout)
        {
            ccCheckResult ccResult = new ccCheckResult();
            ccResult.result = -9999;
            try
            {
                // This changes the process-wide protocol setting on every call, so it also affects
                // every other request the process makes afterwards.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                WebRequest req = WebRequest.Create(url);
                req.Method = "POST";
                req.Timeout = timeout;
                // The request body uses Encoding.Default while the reply is read as code page
                // 1252.
                byte[] bytes = System.Text.Encoding.Default.GetBytes(xml);
                req.ContentType = "text/xml";
                req.ContentLength = bytes.Length;
                System.IO.Stream os = req.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);
                os.Close();
                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    System.IO.Stream stream = resp.GetResponseStream();
                    System.IO.StreamReader sr = new System.IO.StreamReader(stream, System.Text.Encoding.GetEncoding(1252));
                    string s = sr.ReadToEnd();
                    // If either tag is missing, the Substring or the deserializer throws, and the
                    // catch turns that into -9999.
                    var start = s.IndexOf("<ccCheckResult>");
                    var end = s.IndexOf("</ccCheckResult>");
                    // Adding 16, the length of "</ccCheckResult>", keeps the closing tag; e.g.
                    // start 40 and end 200 gives Substring(40, 176), ending right after the tag.
                    ccResult = (ccCheckResult)XmlSerialization.DeserializeXmlTo(s.Substring(start, end - start + 16), typeof(ccCheckResult));
                    sr.Close();
                    stream.Close();
                    resp.Close();
                }
            }
            catch (Exception e)
            {
                ccResult.result = -9999;
                ccResult.infoText = e.Message;
                ccResult.displaytextLine1 = "Kein Ergebnis vom Gästekartensystem!";
                return ccResult;
            }

            return ccResult;
        }

        /// <summary>
        /// Same flow as PostDataToServer for the keep-alive reply; on failure only the result field
        /// is set to -9999.
        /// </summary>
        public static KeepAliveResult PostKeepAliveToServer(string url, string xml, int timeout)
        {
            KeepAliveResult ccResult = new KeepAliveResult();
            ccResult.result= -9999;

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                WebRequest req = WebRequest.Create(url);
                req.Method = "POST";
                req.Timeout = timeout;
                byte[] bytes = System.Text.Encoding.Default.GetBytes(xml);
                req.ContentType = "text/xml";
                req.ContentLength = bytes.Length;
                System.IO.Stream os = req.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);
                os.Close();
                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    System.IO.Stream stream = resp.GetResponseStream();
                    System.IO.StreamReader sr = new System.IO.StreamReader(stream, System.Text.Encoding.GetEncoding(1252));
                    string s = sr.ReadToEnd();
                    var start = s.IndexOf("<ccKeepAliveResult>");
                    var end = s.IndexOf("</ccKeepAliveResult>");
                    // Adding 20, the length of "</ccKeepAliveResult>", keeps the closing tag
                    // inside the cut-out text.
                    ccResult = (KeepAliveResult)XmlSerialization.DeserializeXmlTo(s.Substring(start, end - start + 20), typeof(KeepAliveResult));
                    sr.Close();
                    stream.Close();
                    resp.Close();
                }
            }
            catch (Exception)
            {
                ccResult.result = -9999;
                return ccResult;
            }
            return ccResult;
        }
    }

    #endregion

    #region Xml for Ask for KeepAlive

    /// <summary>
    /// Ask Keepalive xml
    /// </summary>
    [Serializable(), XmlRoot("reader")]
    public class Reader
    {
        /// <summary>
        /// The keep-alive request is a reader root element wrapping one ccKeepAlive element whose
        /// values are all attributes.
        /// </summary>
        [XmlElement("ccKeepAlive")]
        public KeepAlive keepAlive { get; set; }
    }

    /// <summary>
    /// Ask Keepalive xml
    /// </summary>
    [Serializable(), XmlRoot("ccKeepAlive")]
    public class KeepAlive
    {
        [XmlAttribute("ccid")]
        public int ccid { get; set; }
        [XmlAttribute("pinc")]
        public int pincode { get; set; }
        [XmlAttribute("cpid")]
        public int checkpointId { get; set; }
        [XmlAttribute("type")]
        /// <summary>
        /// 3 for SkiData
        /// </summary>
        public int deviceType { get; set; }
    }

    /// <summary>
    /// Ask Keepalive xml
    /// </summary>
    [Serializable(), XmlRoot("ccKeepAliveResult")]
    public class KeepAliveResult
    {
        [XmlElement("rslt")]
        public int result { get; set; }
    }

    #endregion

    #region Xml for TicketCheck

    /// <summary>
    /// Transaction:TicketCheck xml
    /// as subnode of Transactions:Transaction ***** <transact> <ccTicketCheck>
    /// </summary>
    [Serializable(), XmlRoot("ccTicketCheck")]
    public class TicketCheck
    {
        /// <summary>
        /// XmlSerializer writes the cktm attribute only while this is true, so CheckTicket sets it
        /// before filling cktm.
        /// </summary>
        [XmlIgnore]
        public bool cktmSpecified;
        [XmlAttribute("ccid")]
        public int ccid { get; set; }
        [XmlAttribute("pinc")]
        public int pincode { get; set; }
        [XmlAttribute("cpid")]
        public int checkpointId { get; set; }
        [XmlAttribute("imag")]
        public string imageOrBarCode { get; set; }
        [XmlAttribute("chid")]
        /// <summary>
        /// in context of SkiData
        /// 12 for ticket with 13,56MHz Chip
        /// 11 for ticket with 125kHz Chip
        /// 13 for CapBarcode 2D
        /// </summary>
        public int chipId { get; set; }
        [XmlAttribute("type")]
        /// <summary>
        /// 3 for SkiData
        /// </summary>
        public int deviceType { get; set; }
        [XmlAttribute("flag")]
        /// <summary>
        /// based on SkiData
        /// -		Nicht extern angefordert
        /// 0		Direkt beim letzten ccTicketCheck
        /// 1		Per TicketCheckKeepTime ermittelt
        //  2		Da keine vorherige Kartenaktion bekannt war
        //  3		Kein Prüfortskontakt vorhanden
        //  4		Check ohne Freigabeklick
        //  5		Mehrere TicketChecks in einer Aktion erkannt
        /// </summary>
        public int flag { get; set; }
        [XmlAttribute("cktm")]
        public string cktm { get; set; }
    }

    #endregion  

    #region Xml for Transactions
    
    /// <summary>
    /// Transaction
    /// </summary>
    [Serializable(), XmlRoot("transact")]
    public class Transaction
    {
        /// <summary>
        /// Marked XmlIgnore, so this id stays in memory and is never sent.
        /// </summary>
        [XmlIgnore]
        /// <summary>
        /// SkiData transactionId
        /// kan be assigned when using gateaway from SkiData frameword or using Nortwork Module
        /// transactionId is -1 when using client
        /// </summary>
        public int transactionId;
        [XmlElement("ccTicketCheck")]
        public TicketCheck ticketCheck { get; set; }
    }

    /// <summary>
    /// Transaction list (xml)
    /// </summary>
    [Serializable(), XmlRoot("transactions")]
    public class TransactionList
    {
        /// <summary>
        /// Each transaction is written as a transact element directly under the transactions root.
        /// </summary>
        [XmlElement("transact")]
        public List<Transaction> transactions { get; set; }
    }

    #endregion

    #region XmlSerialization

    public static class XmlSerialization
    {
        /// <summary>
        /// Serializes an object into an XML.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public static string SerializeObjectToXML(object item)
        {
            try
            {
                string xmlString;

                var xmlSerializer = new XmlSerializer(item.GetType());
                var stream = new MemoryStream();
                using (var writer = new XmlTextWriter(stream, Encoding.UTF8)
                {
                    Formatting = System.Xml.Formatting.Indented //`Schoen gedruckt`
                })
                {
                    xmlSerializer.Serialize(writer, item);
                    // The UTF-8 writer puts a byte order mark first, and decoding keeps it as a
                    // leading character; the check below removes it so the string starts with '<'.
                    xmlString = new UTF8Encoding().GetString(stream.ToArray());
                    stream.Dispose();
                    // Hack to delete the first character
                    if (xmlString.Length > 0 && xmlString[0] != '<')
                        xmlString = xmlString.Substring(1, xmlString.Length - 1);

                    return xmlString;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deserializes an XML string into an object of the specified type.
        /// </summary>
        /// <param name="xmlString">The XML string.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static object DeserializeXmlTo(string xmlString, Type type)
        {
            // Unlike SerializeObjectToXML, malformed input throws here, and PostDataToServer and
            // PostKeepAliveToServer catch that and return -9999.
            var xmlSerializer = new XmlSerializer(type);
            using (var textReader = new StringReader(xmlString))
            {
                return xmlSerializer.Deserialize(textReader);
            }
        }
    }

    #endregion
}
