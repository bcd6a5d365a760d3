/*
 * Chooses the link generator for a link specification from its LinkedObjectType. Test objects get
 * a TestLinkGenerator, which sends the id as test_id; every other type gets a NewsLinkGenerator,
 * which uses news_id. Only the user's id is passed on.
 */
using System;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Linker.Domain.Interfaces;
using Veldabex.BizObjects.Linker.Generators;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Linker
{
    /// <summary>the link generator for the kind of object a link specification leads to</summary>
    [ComVisible(true)]
    public static class LinkerFactory
    {
        public static ILinkGenerator CreateGenerator(LinkSpecification specification, Mandator mandator, AppUser user, Uri requestUri, string rootUrl)
        {
            switch (specification.LinkedObjectType)
            {
                case LinkedObjectType.Test:
                    return new TestLinkGenerator(specification, mandator, user.UserId, requestUri, rootUrl);
                // Any type without its own case, not only news, falls through to the news
                // generator.
                default:
                    return new NewsLinkGenerator(specification, mandator, user.UserId, requestUri, rootUrl);
            }
        }
    }
}
