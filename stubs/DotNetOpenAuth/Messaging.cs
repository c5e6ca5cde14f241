// Stands in for DotNetOpenAuth's messaging layer (DotNetOpenAuth.Messaging): an outgoing
// redirect and its conversion to an MVC result.
using System;
using System.Web.Mvc;

namespace DotNetOpenAuth.Messaging
{
    /// <summary>A response that sends the browser to another address.</summary>
    public class OutgoingWebResponse
    {
        public OutgoingWebResponse(Uri location)
        {
            Location = location;
        }

        public Uri Location { get; private set; }
    }

    public static class MessagingUtilities
    {
        /// <summary>The response as an MVC redirect.</summary>
        public static ActionResult AsActionResult(this OutgoingWebResponse response)
        {
            return new RedirectResult(response.Location.AbsoluteUri);
        }
    }
}
