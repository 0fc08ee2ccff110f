using System;
using WebServices;

namespace ObriLor.Tests
{
    /// <summary>
    /// For test classes that reach web services (IClassFixture&lt;WebFixture&gt;): the web stand-in
    /// is the proxy of every WebRequest while the class runs, and its certificate is accepted.
    /// </summary>
    public class WebFixture : IDisposable
    {
        public WebStandIn Web { get; } = WebStandIn.Start();

        public void Dispose()
        {
            Web.Dispose();
        }
    }
}
