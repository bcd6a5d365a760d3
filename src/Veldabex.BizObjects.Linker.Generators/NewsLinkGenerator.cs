/*
 * Builds the link to a linked object on the platform start page. It takes the directory of the
 * request path, asks BOLinks for the mandator's link base, appends default.aspx, and then adds the
 * object id under a configurable parameter name (news_id unless a subclass passes another) and the
 * mandator id. Info links also get infoMode=1.
 */
using System;
using System.Runtime.InteropServices;
using Veldabex.BizObjects.Linker.Domain.Interfaces;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>the link to a news item: the start page of the platform (the mandator's link base, see BOLinks) with the news id</summary>
    [ComVisible(true)]
    public class NewsLinkGenerator : ILinkGenerator
    {
        private readonly LinkSpecification _specification;
        private readonly Mandator _mandator;
        private readonly Uri _requestUri;
        private readonly string _rootUrl;
        private readonly string _idParameter;

        public NewsLinkGenerator(LinkSpecification specification, Mandator mandator, int userId, Uri requestUri, string rootUrl, string idParameter = "news_id")
        {
            _specification = specification;
            _mandator = mandator;
            _requestUri = requestUri;
            _rootUrl = rootUrl;
            _idParameter = idParameter;
        }

        public string GenerateLink()
        {
            // Keeps the request path up to and including its last slash; for example,
            // /app/pages/view.aspx gives /app/pages/. This directory is passed to BOLinks when
            // resolving the link base.
            string requestDirectory = _requestUri.AbsolutePath.Substring(0, _requestUri.AbsolutePath.LastIndexOf('/') + 1);
            string link = BOLinks.GetLinkBaseUrl(_mandator, requestDirectory, _rootUrl) + "default.aspx";
            link = LinkBuilder.AddQueryParam(link, _idParameter, _specification.LinkedObjectId);
            link = LinkBuilder.AddQueryParam(link, "mandator_id", _mandator.Id);
            // Only the Info link type adds infoMode=1. AddQueryParam appends it after the id and
            // mandator parameters.
            return _specification.LinkType == ItemLinkType.Info ? LinkBuilder.AddQueryParam(link, "infoMode", 1) : link;
        }
    }
}
