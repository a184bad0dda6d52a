// Stand-in for the Response object that IIS hands a classic ASP page: it records where the page was sent.
using ASPTypeLibrary;

namespace ASP
{
    public class AspResponse : Response
    {
        /// <summary>The address of the last Redirect; null while the page has not redirected.</summary>
        public string RedirectedTo { get; private set; }

        public void Redirect(string bstrURL)
        {
            RedirectedTo = bstrURL;
        }
    }
}
