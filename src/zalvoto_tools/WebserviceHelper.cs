/*
 * Calls an ASMX-style web method by form POST, by GET or by SOAP 1.1, and returns the text of one
 * result element. Each public method builds the URL, content type, SOAPAction and body; Request
 * then sends them and parses the reply as XML. POST and GET look for an element named "string",
 * and SOAP looks for methodName plus "Result", both in the tempuri.org namespace.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace zalvoto_tools
{
    /// <summary>
    /// 调用 WebService（ASMX）方法，返回方法的字符串结果
    /// </summary>
    public static class WebserviceHelper
    {
        //HTTP POST：参数以表单提交到 url/方法名
        public static string QueryPostWebService_String(string url, string methodName, Hashtable pars, int timeout)
        {
            // A form body such as "appkey=K1&x=a%20b" is posted to url/methodName.
            return Request(url + "/" + methodName, "application/x-www-form-urlencoded", null, ParsToString(pars), timeout, "string");
        }

        //HTTP GET：参数放在 url/方法名 的查询串中
        public static string QueryGetWebService_String(string url, string methodName, Hashtable pars, int timeout)
        {
            // The body is null, so Request leaves the method at GET and sends no content; an empty
            // table leaves the URL ending in "?".
            return Request(url + "/" + methodName + "?" + ParsToString(pars), null, null, null, timeout, "string");
        }

        //SOAP 1.1
        public static string QuerySoapWebService_String(string url, string methodName, Hashtable pars, int timeout)
        {
            StringBuilder body = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                + methodName + " xmlns=\"http://tempuri.org/\">");
            // Values are XML-escaped, but keys are inserted unchanged as element names; a null
            // value throws NullReferenceException on ToString.
            foreach (DictionaryEntry p in pars)
                body.Append("<" + p.Key + ">" + SecurityElement.Escape(p.Value.ToString()) + "</" + p.Key + ">");
            body.Append("</" + methodName + "></soap:Body></soap:Envelope>");
            // The SOAPAction header value keeps its surrounding quotes and is the namespace
            // followed by the method name.
            return Request(url, "text/xml; charset=utf-8", "\"http://tempuri.org/" + methodName + "\"", body.ToString(), timeout, methodName + "Result");
        }

        //发送请求，返回应答中结果元素的文本
        private static string Request(string url, string contentType, string soapAction, string body, int timeout, string resultName)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The timeout is in milliseconds and applies to GetRequestStream and GetResponse.
            request.Timeout = timeout;
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                if (soapAction != null)
                    request.Headers.Add("SOAPAction", soapAction);
                // Encoding.UTF8.GetBytes emits no preamble, so the body has no byte-order mark.
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            XmlDocument doc = new XmlDocument();
            using (WebResponse response = request.GetResponse())
                doc.Load(response.GetResponseStream());
            // Only the first matching element is used. When there is none, the indexer returns
            // null and InnerText throws NullReferenceException; a non-success HTTP status makes
            // GetResponse throw WebException before this point.
            return doc.GetElementsByTagName(resultName, "http://tempuri.org/")[0].InnerText;
        }

        private static string ParsToString(Hashtable pars)
        {
            StringBuilder sb = new StringBuilder();
            // Entry order follows the Hashtable's enumeration, which is unordered. Names and
            // values are percent-escaped, so {"appkey":"K 1"} becomes "appkey=K%201".
            foreach (DictionaryEntry p in pars)
                sb.Append((sb.Length > 0 ? "&" : "") + Uri.EscapeDataString(p.Key.ToString()) + "=" + Uri.EscapeDataString(p.Value.ToString()));
            return sb.ToString();
        }
    }
}
