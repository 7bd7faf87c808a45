/*
 * Exchanges flight-search XML with a service whose base address is the vibeUrl setting.
 * SearchLowFareSearch writes a FlightSearchReq file to disk. CallVibeAPI sends XML inside a
 * request header and returns the raw response text, while postXMLData posts XML as the body and
 * returns the parsed response re-serialised. GetXMLStringShop reads an XML file back into a
 * string. The methods share no state, and each one builds its own request or writer.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

    public class Vibe_DecompressResult
    {
        /// <summary>
        /// The file name has no suffix, so a later call with the same jType overwrites the file.
        /// Codes and dates are written as element text, jType "R" adds an InboundFlight with the
        /// endpoints swapped and RetDt, and JourneyType echoes jType unchanged.
        /// </summary>
        public void SearchLowFareSearch(string DepDt, string RetDt, string DepartCode, string Arrival, string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath, string accountNo = null)
        {
            XmlTextWriter Writer = new XmlTextWriter(xmlPath.ToString() + "/01_VB_LowFareSearchReq_" + jType + "W_Rq.xml", null);
            Writer.Formatting = Formatting.Indented;
            Writer.WriteStartDocument();
            Writer.WriteStartElement("FlightSearchReq");
            Writer.WriteStartElement("OutboundFlight");
            Writer.WriteStartElement("Departure");
            Writer.WriteString(DepartCode);
            Writer.WriteEndElement();
            Writer.WriteStartElement("Destination");
            Writer.WriteString(Arrival);
            Writer.WriteEndElement();
            Writer.WriteStartElement("Date");
            Writer.WriteString(DepDt);
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            if (jType == "R")
            {
                Writer.WriteStartElement("InboundFlight");
                Writer.WriteStartElement("Departure");
                Writer.WriteString(Arrival);
                Writer.WriteEndElement();
                Writer.WriteStartElement("Destination");
                Writer.WriteString(DepartCode);
                Writer.WriteEndElement();
                Writer.WriteStartElement("Date");
                Writer.WriteString(RetDt);
                Writer.WriteEndElement();
                Writer.WriteEndElement();
            }
            Writer.WriteStartElement("JourneyType");
            Writer.WriteString(jType);
            Writer.WriteEndElement();
            Writer.WriteStartElement("CabinClass");
            Writer.WriteString(CabinClass);
            Writer.WriteEndElement();
            Writer.WriteStartElement("Passengers");
            // Adt 1, Chd 2 and Inf 0 give Passenger types adult, child, child, in that order.
            for (int i = 0; i < Adt; i++)
            {
                Writer.WriteStartElement("Passenger");
                Writer.WriteAttributeString("Type", "adult");
                Writer.WriteEndElement();
            }
            for (int i = 0; i < Chd; i++)
            {
                Writer.WriteStartElement("Passenger");
                Writer.WriteAttributeString("Type", "child");
                Writer.WriteEndElement();
            }
            for (int i = 0; i < Inf; i++)
            {
                Writer.WriteStartElement("Passenger");
                Writer.WriteAttributeString("Type", "infant");
                Writer.WriteEndElement();
            }
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            Writer.Close();
        }

        /// <summary>
        /// The XML travels in a "requestXml" header on a default GET rather than in the body. A
        /// non-OK status returns null.
        /// </summary>
        public static string CallVibeAPI(string requestXML, string api)
        {
            string result = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["vibeUrl"] + api);
                request.Accept = "application/xml";
                request.Headers.Add("requestXml", requestXML);
                // A fixed credential string is Base64-encoded into a Basic Authorization header on
                // every call.
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("API_USER:API_KEY"));
                request.Headers.Add("Authorization", "Basic " + encoded);

                // GetResponse throws a WebException for error statuses, so the null result arises
                // only from other non-200 responses that do not throw.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Stream stream = response.GetResponseStream();
                    using (StreamReader reader = new StreamReader(stream))
                        result = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // The message is printed, and then the bare throw re-raises the exception with its
                // original stack trace.
                throw;
            }
            return result;
        }

        /// <summary>
        /// The request XML is parsed before sending, so malformed input throws XmlException before
        /// GetRequestStream opens a connection. The response must itself be XML, or LoadXml throws
        /// and the exception propagates.
        /// </summary>
        public String postXMLData(String destinationUrl, String requestXml)
        {
            // This sets the process-wide protocol setting, which affects every later request made
            // through ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request;
            HttpWebResponse response;
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("utf-8");
            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["vibeUrl"] + destinationUrl);
            String encoded1 = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("API_USER:API_KEY"));
            request.Headers.Add("Authorization", "Basic " + encoded1);
            // Gzip or deflate responses are decompressed before they are read below.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.ContentType = "text/xml; charset=utf-8";
            request.Method = "POST";
            String requestXml2 = requestXml;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(requestXml2);
            using (Stream stream = request.GetRequestStream())
            {
                doc.Save(stream);
            }
            XmlDocument inputXML;
            inputXML = new XmlDocument();
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                string incomingMessageXml = sr.ReadToEnd();
                sr.Close();
                inputXML.LoadXml(incomingMessageXml);
            }
            catch (WebException ex)
            {
                // After a WebException the error body is read but not returned; the method returns
                // the OuterXml of the empty document, which is an empty string.
                if (ex.Response != null)
                {
                    String strErrDet = new System.IO.StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                }
            }
            return inputXML.OuterXml;
        }

        /// <summary>
        /// A file that fails to parse as XML prints its message and yields an empty string. Missing
        /// files and other I/O errors are not caught and propagate.
        /// </summary>
        private string GetXMLStringShop(string xiStrFile)
        {
            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.Load(xiStrFile);
            }
            catch (XmlException ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            StringWriter writer = new StringWriter();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(writer);
            xmlDocument.WriteTo(xmlTextWriter);
            return writer.ToString();
        }
    }
