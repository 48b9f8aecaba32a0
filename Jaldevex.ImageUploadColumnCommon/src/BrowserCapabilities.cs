/*
 * Sets three browser flags once, in the constructor, by substring search of the request's user
 * agent. A missing agent is read as an empty string, so every flag is false.
 */
using System.Web;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// The requesting browser, from its user agent.
    /// </summary>
    public class BrowserCapabilities
    {
        public BrowserCapabilities(HttpRequest request)
        {
            string agent = request.UserAgent ?? "";
            IsBrowserIE7 = agent.Contains("MSIE 7.");
            IsBrowserIE8 = agent.Contains("MSIE 8.");
            IsBrowserMozilla = agent.Contains("Firefox");
        }

        public bool IsBrowserIE7 { get; private set; }

        public bool IsBrowserIE8 { get; private set; }

        public bool IsBrowserMozilla { get; private set; }
    }
}
