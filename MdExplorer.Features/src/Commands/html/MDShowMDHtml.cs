/*
 * Finds links to other Markdown files in converted HTML and replaces each with the rendered HTML
 * of the linked file, fetched over HTTP from the same server. For each link outside code or pre
 * blocks it resolves the path against the current request and posts the shared RequestInfo to
 * /api/mdexplorer2/. The response is wrapped in a dashed-border div with a clickable overlay link.
 * ManageReplaceOnMD splices each result into the text, and a running offset keeps later match
 * positions correct.
 */
using MdExplorer.Abstractions.Models;
using MdExplorer.Features.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace MdExplorer.Features.Commands.html;

/// <summary>
/// HTML-pipeline command built on MDShowMD; the server address is the base for the nested fetch
/// requests.
/// </summary>
public class MDShowMDHtml(string ServerAddress, ILogger<MDShowMDHtml> logger, IHelper helper) : MDShowMD(ServerAddress
    , logger)
    , Interfaces.ICommandHtml
{
    private readonly IHelper _helper = helper;

    /// <summary>
    /// Declared with new, so the value read depends on whether the object is reached through this
    /// type or through its base class.
    /// </summary>
    public new bool WorksInSlides => true;

    /// <summary>
    /// Border colours for embedded documents; the same random index picks the colour and suffixes
    /// the overlay id.
    /// </summary>
    string[] colorsArray = new string[] { "red", "green", "yellow", "brown", "black" };

    public override string TransformAfterConversion(string markdown, RequestInfo requestInfo)
    {
        // Matches are found once on the incoming text, so offset records how far earlier
        // replacements have shifted it and match.Index + offset stays accurate.
        MatchCollection matches = GetMatches(markdown);
        int matchesDone = 0;
        int offset = 0;
        foreach (Match match in matches)
        {
            if (matchesDone >= matches.Count) break;
            matchesDone++;
            string url = match.Groups[1].Value;

            string precedent = markdown.Substring(0, match.Index + offset);
            int lastIndexOfCode = precedent.LastIndexOf("<code", StringComparison.OrdinalIgnoreCase);
            int lastIndexOfEndCode = precedent.LastIndexOf("</code>", StringComparison.OrdinalIgnoreCase);
            int lastIndexOfPre = precedent.LastIndexOf("<pre", StringComparison.OrdinalIgnoreCase);
            int lastIndexOfEndPre = precedent.LastIndexOf("</pre>", StringComparison.OrdinalIgnoreCase);

            // A code or pre block is open when its last opening tag comes after its last closing
            // tag, e.g. text ending '<pre>x' gives 0 > -1 and the link is skipped; with no tags
            // both are -1 and it is processed.
            if (lastIndexOfCode <= lastIndexOfEndCode && lastIndexOfPre <= lastIndexOfEndPre)
            {
                if (match.Groups[1].Value.StartsWith("../") || match.Groups[1].Value.StartsWith("./"))
                {
                    // Relative links resolve against the current request's folder: the path is
                    // split on the platform separator and its last segment, the file name, is
                    // dropped, so it needs at least one segment. With '/' as separator,
                    // docs/guide/a.md plus ../b.md gives docs/guide/../b.md before NormalizePath.
                    List<string> strings = requestInfo.CurrentQueryRequest
                        .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).ToList();
                    strings.RemoveAt(strings.Count - 1);
                    string attachmentWithNewDirectoryPath = string.Empty;
                    foreach (var s in strings)
                    {
                        if (s == strings.First())
                            attachmentWithNewDirectoryPath = s;
                        else
                            attachmentWithNewDirectoryPath += Path.DirectorySeparatorChar + s;
                    }
                    attachmentWithNewDirectoryPath = String.Join(Path.DirectorySeparatorChar, strings.ToArray());
                    url = $@"{attachmentWithNewDirectoryPath}{Path.DirectorySeparatorChar}{match.Groups[1].Value.Replace('/', Path.DirectorySeparatorChar )}";
                    url = _helper.NormalizePath(url);
                }
                else if (match.Groups[1].Value.StartsWith("/"))
                {
                    // A leading slash is stripped so root-relative links become server-relative;
                    // other links are used as written.
                    url = match.Groups[1].Value.Remove(0, 1);
                }
                // The request URL needs forward slashes whatever separator the resolved path
                // holds.
                string x = url.Replace("\\", "/");

                HttpClientHandler clientHandler = new HttpClientHandler();
                // Accepts certificates with no policy errors, or any certificate when the request
                // URI is loopback.
                clientHandler.ServerCertificateCustomValidationCallback =
                    (HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
                        sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                        || (message?.RequestUri != null && message.RequestUri.IsLoopback);
                // Pass the handler to httpclient(from you are calling api)
                using HttpClient httpClient = new HttpClient(clientHandler);
                // RequestInfo is shared across the loop and sent as the body, so the level rises
                // once per processed link and carries over to later links.
                requestInfo.Recursionlevel += 1;
                requestInfo.RelativePathFile = url;
                Uri uri = new Uri(_serverAddress + "/api/mdexplorer2");
                // Splits at the first '#': 'sub/b.md#intro' gives 'sub/b.md' and '#intro', or an
                // empty anchor, so the anchor lands after the ConnectionId query as a fragment.
                Regex r = new Regex("([^#]*)(?:(#.*))?", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
                var mm = r.Matches(x);
                string encodedReq = mm.First().Groups[1].Value;
                string anchor = mm.First().Groups[2]?.Value;
                Uri req = new Uri(_serverAddress + $"/api/mdexplorer2/" + encodedReq + $"?ConnectionId=" + requestInfo.ConnectionId + anchor);

                HttpContent content = new StringContent(JsonConvert.SerializeObject(requestInfo), Encoding.UTF8, "application/json");
                // Waiting synchronously means each embedded document is fetched before the next
                // match is handled.
                var response = httpClient.PostAsync(req, content);
                response.Wait();
                // Ricorsiva
                if (response.IsCompletedSuccessfully)
                {
                    var responseContent = response.Result.Content.ReadAsStringAsync();
                    responseContent.Wait();
                    // The random index names both the CSS rule and the div id, tying each wrapper
                    // to the style appended with it.
                    Random rnd = new Random();
                    int idxColor = rnd.Next(0, 4);
                    string borderColor = colorsArray[idxColor];
                    XmlDocument xmlDoc = new XmlDocument();

                    string xmlCss = $@"<style>
                                #overlay{idxColor} {{
                                  position:relative;
                                  top: 0;
                                  left: 0;
                                  right: 0;
                                  bottom: 0;
                                  border-left:dashed;
                                  border-color:{borderColor};
                                  /*background-color: lightgreen;  Black background with opacity */
                                  z-index: 2; /* Specify a stack order in case you're using a different order for other elements */
                                  cursor: pointer; /* Add a pointer on hover */
                                }}
                                /*Important:*/
                                .link-spanner{{
                                  position:absolute; 
                                  width:100%;
                                  height:100%;
                                  top:0;
                                  left: 0;
                                  z-index: 1;

                                  /* edit: fixes overlap error in IE7/8, 
                                     make sure you have an empty gif 
                                  background-image: url('empty.gif');*/
                                }}  
                                </style>
";
                    XmlElement newlement = xmlDoc.CreateElement("div");
                    // Assigning InnerXml parses the fetched HTML as XML, so it must be well-formed
                    // or an XmlException is thrown.
                    newlement.InnerXml = responseContent.Result;
                    XmlAttribute elementAttribute = xmlDoc.CreateAttribute("id");
                    elementAttribute.Value = "overlay" + idxColor;
                    newlement.Attributes.Append(elementAttribute);
                    XmlElement linkElement = xmlDoc.CreateElement("a");
                    XmlAttribute linkElementAttribute = xmlDoc.CreateAttribute("href");
                    string absoluteUri = req.AbsoluteUri
                        .Replace("127.0.0.1", "localhost")
                        .Replace("/api/mdexplorer2/", "/api/mdexplorer/");
                    linkElementAttribute.Value = absoluteUri;
                    linkElement.Attributes.Append(linkElementAttribute);
                    XmlAttribute linkElementAttribute2 = xmlDoc.CreateAttribute("class");
                    linkElementAttribute2.InnerText = "mdExplorerLink";
                    linkElement.Attributes.Append(linkElementAttribute2);
                    newlement.AppendChild(linkElement);
                    // link-spanner's CSS stretches the span over the relatively positioned
                    // overlay, making the whole block clickable; its title shows the resolved
                    // path.
                    XmlElement spannerElement = xmlDoc.CreateElement("span");
                    XmlAttribute spannerElementAttribute2 = xmlDoc.CreateAttribute("title");
                    spannerElementAttribute2.Value = url;
                    spannerElement.Attributes.Append(spannerElementAttribute2);
                    XmlAttribute spannerElementAttribute = xmlDoc.CreateAttribute("class");
                    spannerElementAttribute.Value = "link-spanner";
                    spannerElement.Attributes.Append(spannerElementAttribute);
                    linkElement.AppendChild(spannerElement);

                    string outerHtml = newlement.OuterXml;
                    string matchedMarkdown = match.Groups[0].Value;
                    (markdown, offset) = ManageReplaceOnMD(markdown, offset, match, outerHtml);
                    // Appending the style at the end leaves positions before it, and so the
                    // offset, unchanged.
                    markdown += xmlCss;
                    //Utilizzo una soluzione xml style perche' sembrano non esserci soluzioni per richiamare via http
                    //riesco a visualizzare solo pdf in iframe e pagine html pure via url
                }
            }
        }

        return markdown;
    }
}
