using System;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Linker.Domain.Interfaces;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>the link to a test: the start page of the platform (the mandator's link base, see BOLinks) with the test id</summary>
    [ComVisible(true)]
    public class TestLinkGenerator : NewsLinkGenerator
    {
        /// <summary>
        /// Builds the same link as a news item, but with the object id under test_id instead of
        /// news_id.
        /// </summary>
        public TestLinkGenerator(LinkSpecification specification, Mandator mandator, int userId, Uri requestUri, string rootUrl)
            : base(specification, mandator, userId, requestUri, rootUrl, "test_id")
        {
        }
    }
}
