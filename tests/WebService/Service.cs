using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Mimerex.Tests.WebService
{
    /// <summary>
    /// Calls the started web service's methods over SOAP 1.1, as a client of HelpdeskWebService.asmx would.
    /// </summary>
    public static class Service
    {
        public const string SecretKey = "local-secret-key";

        public static readonly XNamespace Ns = "http://www.vendor.example/webservices";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        public static string Url => "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("MIMEREX_HTTP_PORT") ?? "8080") + "/HelpdeskWebService.asmx";

        /// <summary>
        /// Calls a web method with the secret key header and returns its result element (null for a void method).
        /// </summary>
        public static XElement Call(string method, params (string Name, object Value)[] parameters)
        {
            return CallWithKey(SecretKey, method, parameters);
        }

        public static string Text(string method, params (string Name, object Value)[] parameters)
        {
            return Call(method, parameters)?.Value;
        }

        public static XElement CallWithKey(string key, string method, params (string Name, object Value)[] parameters)
        {
            var body = new XElement(Ns + method, parameters.Where(p => p.Value != null).Select(p => new XElement(Ns + p.Name, p.Value as XElement[] ?? (object)Format(p.Value))));
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body));
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + Ns.NamespaceName + "/" + method + "\"");
            request.Timeout = 120000;
            if (key != null)
            {
                request.Headers.Add("X-Mimerex-SecretKeyAuth-Key", key);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                XElement responseBody = XElement.Parse(reader.ReadToEnd()).Element(Soap + "Body");
                XElement fault = responseBody.Element(Soap + "Fault");
                if (fault != null)
                {
                    throw new SoapFault((string)fault.Element("faultstring"));
                }
                return responseBody.Element(Ns + method + "Response")?.Element(Ns + method + "Result");
            }
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case DateTime d: return XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind);
                case byte[] data: return Convert.ToBase64String(data);
                default: return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }

    public class SoapFault : Exception
    {
        public SoapFault(string message) : base(message)
        {
        }
    }
}
