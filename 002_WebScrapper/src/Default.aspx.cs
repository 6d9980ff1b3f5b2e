/*
 * On a first, non-postback request, the page fetches html.aspx from its own application four times
 * and parses each copy with HtmlAgilityPack. It then runs XPath queries to collect anchor hrefs
 * and text, image sources and alt text, and text from divs chosen by class. getSourceCode does the
 * raw HTTP GET, and LoadHtml turns its result into a parsed document or null. BaseUrl builds the
 * application root from HttpContext.Current, so these methods only work inside a request. Image
 * sources are also downloaded into the site's DownloadImages folder, while the other results stay
 * in local variables.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace WebScrapper
{
    public class WorkerClass
    {
        /// <summary>
        /// Reads the whole response body into one string. The catch rethrows unchanged, so network
        /// errors, including the WebException that GetResponse raises on error statuses, reach the
        /// caller.
        /// </summary>
        public static string getSourceCode(string uri)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string htmlSource = reader.ReadToEnd();
                reader.Close();
                response.Close();
                return htmlSource;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    public class _default : Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Postbacks skip the scraping, so the fetches and image downloads run once per fresh
            // page load.
            if (!IsPostBack)
            {
                Example_GetAnchorTags();
                Example_GetImageTags();
                Example_GetTextByClassName();
                Example_GetTextByMultipleClassName();
            }
        }

        /// <summary>
        /// Each call sends a new request, so the four examples each fetch the page separately. An
        /// empty body yields null, which every caller checks before querying.
        /// </summary>
        public HtmlAgilityPack.HtmlDocument LoadHtml()
        {
            string source;
            var urlAddress = BaseUrl + "html.aspx";
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            source = WorkerClass.getSourceCode(urlAddress);
            if (!string.IsNullOrEmpty(source))
            {
                // The '@' is parsed as literal leading text before the markup. The element queries
                // below do not match text nodes.
                doc.LoadHtml("@" + source);
                return doc;
            }
            else
            {
                return null;
            }
        }
        public static string BaseUrl
        {
            get
            {
                string baseUrl = HttpContext.Current.Request.Url.AbsoluteUri;
                if (HttpContext.Current.Request.Url.Query.Length > 0)
                {
                    // Replace removes every occurrence of the query text in the URI, not only the
                    // trailing one.
                    baseUrl = baseUrl.Replace(HttpContext.Current.Request.Url.Query, string.Empty);
                }
                return baseUrl.Substring(0, baseUrl.Length - HttpContext.Current.Request.Url.AbsolutePath.Length) + (HttpContext.Current.Request.ApplicationPath == "/" ? "" : HttpContext.Current.Request.ApplicationPath) + "/";
            }
        }
        
        private void Example_GetAnchorTags()
        {
            List<string> linkList = null;
            List<string> textList = null;
            HtmlDocument doc = LoadHtml();
            
            if (doc != null)
            {
                var boolVal = doc.DocumentNode
                 .Descendants("div")
                 .Any(x => x.Id == "divAnchors");

                // SelectNodes returns null when nothing matches, and the ?. then skips Select and
                // ToList, leaving the list null rather than empty.
                if (boolVal)
                {

                    //Get list for href
                    linkList = doc.DocumentNode.SelectNodes("//div[@id='divAnchors']//a")
                                 ?.Select(x => x.GetAttributeValue("href", "")).ToList();

                    //Get list for inner text
                    textList = doc.DocumentNode.SelectNodes("//div[@id='divAnchors']//a")
                                 ?.Select(x => x.InnerText).ToList();
                }
            }
        }
        private void Example_GetImageTags()
        {
            List<string> imagesList = null;
            List<string> altTextList = null;
            HtmlDocument doc = LoadHtml();

            if (doc != null)
            {
                var boolVal = doc.DocumentNode
                 .Descendants("div")
                 .Any(x => x.Id == "divImage");

                if (boolVal)
                {
                    //Get list images source
                    imagesList = doc.DocumentNode.SelectNodes("//div[@id='divImage']//img[@src]")
                                   ?.Select(x => x.Attributes["src"].Value).ToList();

                    //Get list for alt text
                    altTextList = doc.DocumentNode.SelectNodes("//div[@id='divImage']//img[@src]")
                                 ?.Select(x => x.GetAttributeValue("alt", "")).ToList();
                }
                // Each src is appended to BaseUrl, so a relative "images/a.png" resolves under the
                // application root.
                if (imagesList != null)
                {
                    foreach (var imgUrl in imagesList)
                    {
                        var newUri = new Uri(BaseUrl + imgUrl);
                        using (var webClient = new WebClient())
                        {
                            // Only the last path segment is kept, e.g. "img/logo.png" becomes
                            // "logo.png". Images with the same file name therefore land on the
                            // same path, and DownloadFile overwrites the earlier one.
                            var filePath = Server.MapPath("~/DownloadImages/" + Path.GetFileName(BaseUrl + imgUrl));
                            webClient.DownloadFile(newUri, filePath);
                        }
                    }
                }
            }
        }
        private void Example_GetTextByClassName()
        {
            string sourceText = null;
            List<string> textList = null;
            HtmlDocument doc = LoadHtml();

            if (doc != null)
            {
                //Get divs with demo class
                var node = doc.DocumentNode.SelectNodes("//div[@class=\"demoText\"]");

                if (node != null)
                {
                    //Inner text of those nodes
                    sourceText = string.Concat(node.Select(x => x.InnerText));

                    //Get text of the paragraphs inside divs whose class equals demoText
                    textList = node.Descendants("p").Select(x => x.InnerText).ToList();
                }
            }
        }
        /// <summary>
        /// contains() matches substrings, so classes like "demoText1 wide" or "demoText10" are also
        /// selected. The union returns nodes in document order.
        /// </summary>
        private void Example_GetTextByMultipleClassName()
        {
            string sourceText = null;
            List<string> textList = null;
            HtmlDocument doc = LoadHtml();

            if (doc != null)
            {
                //Get divs with demo class
                var node = doc.DocumentNode.SelectNodes("//div[contains(@class, 'demoText1')] | //div[contains(@class, 'demoText2')]");

                // Descendants on the node collection gathers the p elements under every matched
                // div, so a p nested in two matched divs can appear twice.
                if (node != null)
                {
                    //Inner html of those nodes
                    sourceText = string.Concat(node.Select(x => x.InnerHtml));

                    //Get text of the paragraphs inside divs whose class contains demoText1 or demoText2
                    textList = node.Descendants("p").Select(x => x.InnerText).ToList();
                }
            }
        }
    }
}
