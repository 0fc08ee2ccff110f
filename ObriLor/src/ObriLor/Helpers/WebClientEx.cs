/*
 * A WebClient that attaches one shared CookieContainer to every HTTP request it creates, so
 * cookies received on one call are sent on later ones.
 */
using System;
using System.Net;

namespace ObriLor.Helpers
{
    public class WebClientEx : WebClient
    {
        public CookieContainer CookieContainer { get; private set; }

        public bool IsConnected()
        {
            // Counts as connected only while the site's first cookie is unexpired and was stamped
            // at most ten minutes ago.
            CookieCollection cookies = CookieContainer.GetCookies(new Uri("http://classic.movielens.org"));
            if (cookies.Count > 0 && !cookies[0].Expired)
                return (DateTime.Now - cookies[0].TimeStamp).TotalMinutes <= 10;
            else
                return false;
        }

        public WebClientEx():
            base()
        {
            CookieContainer = new CookieContainer();
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);

            if (request is HttpWebRequest)
                (request as HttpWebRequest).CookieContainer = CookieContainer;

            return request;
        }
    }
}
