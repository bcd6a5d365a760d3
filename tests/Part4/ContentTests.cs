/*
 * Tests link building, copy and view comparers, mandator item types and exchangers, localised
 * message lookup and library href encoding. Tests that need a mandator write a temporary default
 * Settings.config, build a Mandator from it and delete the folder again. The shared xUnit
 * collection keeps these tests from running in parallel with other tests that write the same
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.Model.Exchangers;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Xunit;

namespace Program.Tests.Part4;

[Collection("DefaultMandator")]
public class ContentTests
{
    /// <summary>
    /// The Mandator is built while the file still exists. The finally block deletes the folder even
    /// when the constructor throws, so the returned mandator must already hold what it read.
    /// </summary>
    private static Mandator DefaultMandatorWith(string settings)
    {
        string folder = Path.Combine(ConfigAccessor.ConfigurationBasePath, "default");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Settings.config"), "<settings>" + settings + "</settings>");
        try
        {
            return new Mandator();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ItemLinksLeadToTheMandatorsBaseUrl()
    {
        Mandator mandator = DefaultMandatorWith("<add key='BaseExternalUrl' value='https://lms.example/veldabex'/>");

        // The space in the link tag comes out as '+', the mandator id is Guid.Empty, and the last
        // argument true adds infoMode=1; with false that parameter is left off.
        Assert.Equal("https://lms.example/veldabex/default.aspx?linkTag=a+b&mandator_id=" + Guid.Empty + "&infoMode=1",
            BOLinks.GenerateLink("a b", mandator, null, null, true));
        Assert.Equal("https://lms.example/veldabex/default.aspx?linkTag=x&mandator_id=" + Guid.Empty,
            BOLinks.GenerateLink("x", mandator, null, null, false));
        // Host, scheme and path part are joined into a base URL ending in a slash. Passing true as
        // the sixth argument gives just '/'.
        Assert.Equal("https://host.example/lms/", BOLinks.GetLinkBaseUrl("host.example", "https", null, null, "lms"));
        Assert.Equal("/", BOLinks.GetLinkBaseUrl("host.example", null, null, null, null, true));
    }

    [Fact]
    public void LinkBaseUrlTakesThePathOfAnExternalUrlWithoutScheme()
    {
        // An external URL without a scheme keeps only its path, 'veldabex', which is joined to the
        // given host and scheme.
        Assert.Equal("https://host.example/veldabex/", BOLinks.GetLinkBaseUrl("host.example", "https", "lms.example/veldabex", null, null));
    }

    [Fact]
    public void CopiesOfTrainingTitlesAndVideosCompareEqualOnlyWithTheSameContent()
    {
        // The copy differs in Version, in the order of MainFocusIds, in null versus empty Contents
        // and in having no module assignments. The copy comparer still treats the two as equal and
        // hashes them alike, while the view comparer does not.
        var title = new TrainingTitleModel { Title = "Safety", Contents = "", Version = 1, MainFocusIds = { 1, 2 }, ModuleAssignments = { [Guid.NewGuid()] = 1 } };
        var copy = new TrainingTitleModel { Title = "Safety", Contents = null, Version = 4, MainFocusIds = { 2, 1 } };

        Assert.True(TrainingTitleModelCopyComparer.ModelCopyComparer.Equals(title, copy));
        Assert.Equal(TrainingTitleModelCopyComparer.ModelCopyComparer.GetHashCode(title), TrainingTitleModelCopyComparer.ModelCopyComparer.GetHashCode(copy));
        Assert.False(ItemComparer.ViewComparer.Equals(title, copy));
        // Changing only the text content is enough to make the copies unequal.
        copy.Contents = "Fire drill";
        Assert.False(TrainingTitleModelCopyComparer.ModelCopyComparer.Equals(title, copy));

        var video = new VideoModel { Id = title.Id, EmbeddingCode = "<iframe/>", DurationSeconds = 60 };
        var same = new VideoModel { Id = title.Id, EmbeddingCode = "<iframe/>", DurationSeconds = 60 };
        Assert.True(VideoComparer.ViewComparer.Equals(video, same));
        // Setting PlatformTypeInfo to None on one video alone makes the pair differ, so the
        // comparer treats the other video's unset value as distinct from None.
        same.PlatformTypeInfo = VideoPlatformType.None;
        Assert.False(VideoComparer.ViewComparer.Equals(video, same));
    }

    [Fact]
    public void MandatorsOfferTheirItemTypesAndExchangers()
    {
        // 'Test; document' is split on ';', trimmed and matched to the enum names, so 'document'
        // reads back as 'Document'. The exchanger whose logic is 'Unknown' does not appear, which
        // leaves only the GDV one.
        Mandator mandator = DefaultMandatorWith("<add key='AvailableExternalItemTypes' value='Test; document'/>" +
            "<add key='Exchanger.GDV.Logic' value='GdvImportPoint'/><add key='Exchanger.Other.Logic' value='Unknown'/>");

        Assert.Equal("Test,Document", string.Join(",", mandator.AvailableExternalItemTypes));
        // All and UnknownScorable are not among the available item types here.
        Assert.DoesNotContain(ItemType.All, mandator.AvailableItemTypes);
        Assert.DoesNotContain(ItemType.UnknownScorable, mandator.AvailableItemTypes);
        Assert.True(mandator.ExchangeManager.HasDefinedExchangers);
        Assert.Equal(ExchangerType.ExchangeLogic.GDVIMPORTPOINT, Assert.Single(mandator.ExchangeManager.AvailableExchangers).Value.Logic);
    }

    [Fact]
    public void MessagesTakeTheirTextInTheLanguageElseTheFallbackElseAnyText()
    {
        // 1031 and 1036 have text, 1033 has an empty text, and 1040 has no entry.
        var texts = new Dictionary<int, string> { [1031] = "Hallo", [1033] = "" , [1036] = "Salut" };

        // The lookup tries the requested language first, then the given fallback, then any
        // non-empty text, which here is 'Hallo'. With the fourth argument false the last step is
        // off and the lookup fails; it also fails for a null dictionary.
        Assert.Equal("Hallo", BOMessages.GetLocalisedString(texts, 1031).Value);
        Assert.Equal("Salut", BOMessages.GetLocalisedString(texts, 1040, 1036).Value);
        Assert.Equal("Hallo", BOMessages.GetLocalisedString(texts, 1040).Value);
        Assert.False(BOMessages.GetLocalisedString(texts, 1040, null, false).Success);
        Assert.False(BOMessages.GetLocalisedString(null, 1031).Success);
        Assert.Equal(3, BOMessages.GetTypes().Rows.Count);
    }

    [Fact]
    public void LibraryHrefsAreEncodedPerPathPart()
    {
        // Each path segment is encoded on its own, so '/' stays and spaces become %20.
        Assert.Equal("kurs%201/start%20page.htm", BOLibrary.UrlEncodeHref("kurs 1/start page.htm"));
        // LocationInfo splits off the last segment as File and keeps the encoded directory
        // segments in order.
        var location = new BOLibrary.LocationInfo("kurs 1/sub/start.htm");
        Assert.Equal("start.htm", location.File);
        Assert.Equal(new[] { "kurs%201", "sub" }, location.Directory);
    }
}
