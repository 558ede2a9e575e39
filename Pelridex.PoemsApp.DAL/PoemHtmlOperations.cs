/*
 * Finds, rewrites and reconciles image references inside poem bodies stored as HTML. Each public
 * operation opens its own no-tracking context from the shared options, loads poems and parses each
 * body with HtmlAgilityPack. An img with class "local" counts as a hosted image whose src holds an
 * image Guid, and any other img counts as external. Results are returned as poem briefs or as a
 * url-to-poem map, written back into a body, or compared with registered pictures from
 * PicturesOperations so that rows in pictures and poempicturemap are deleted or added. The options
 * are the only shared state, and no context outlives a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Pelridex.PoemsApp.Data;
using HtmlAgilityPack;
using Microsoft.EntityFrameworkCore;

namespace Pelridex.PoemsApp.DAL
{
    /// <remarks>
    /// Pass DbContextOptions from ASP.NET Core DI, then these EF operations could just newup contexts at where they are required, because newup context could be costly.
    /// </remarks>
    public class PoemHtmlOperations
    {
        /// <summary>
        /// Kept so that each operation can build a short-lived context of its own instead of
        /// holding one open.
        /// </summary>
        readonly DbContextOptions<EF.PoemsContext> options;
        readonly PicturesOperations picturesOperations;

        public PoemHtmlOperations(DbContextOptions<EF.PoemsContext> options)
        {
            this.options = options;
            // Built from the same options; AuditAndReconcile uses it to read the registered
            // picture associations.
            picturesOperations = new PicturesOperations(options);
        }

        EF.PoemsContext NewContext()
        {
            var context = new EF.PoemsContext(options);
            // Entities read here are not tracked, so the update methods below must Attach them and
            // set the state to Modified before SaveChanges.
            context.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            return context;
        }


        public Data.PoemBrief[] ScanAllPoemsWithLocalImageId(Guid imageId)
        {
            using EF.PoemsContext context = NewContext();
            // The projection loads only Id, Title and Body, and it runs when
            // GetPoemBriefsWithLocalImageId enumerates it, while the context is still open.
            var allPoems = from d in context.Poems
                           select new Poem(d.Id) { Title = d.Title, Body = d.Body };
            return GetPoemBriefsWithLocalImageId(imageId, allPoems);
        }

        static Data.PoemBrief[] GetPoemBriefsWithLocalImageId(Guid imageId, IEnumerable<Poem> poems)
        {
            var list = new List<Data.PoemBrief>();
            foreach (var poem in poems)
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(poem.Body);
                // SelectNodes returns null, not an empty collection, when nothing matches, so the
                // null check is required.
                var nodes = doc.DocumentNode.SelectNodes("//img[@class='local']");
                if (nodes != null)
                {
                    // The match is a substring test on src against the hyphenated "D" form of the
                    // Guid, so "api/files/file/{guid}.jpg" matches that Guid. A poem is added once
                    // even if several of its images match.
                    if (nodes.Any(d => d.GetAttributeValue("src", "").Contains(imageId.ToString("D"))))
                    {
                        list.Add(new Data.PoemBrief { Id = poem.Id, Title = poem.Title });
                    }
                }
            }
            return list.ToArray();
        }

        public void ReplaceExternalImageWithLocal(Guid poemId, string srcUrl, Guid imageId, string suffix, string description)
        {
            using EF.PoemsContext context = NewContext();
            // SingleOrDefault throws if more than one row has this id, and a missing poem leaves
            // everything unchanged.
            var poem = context.Poems.SingleOrDefault(d => d.Id == poemId);
            if (poem != null)
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(poem.Body);
                // Only non-local images whose src equals srcUrl exactly are taken; the
                // null-conditional covers a body with no matching img at all.
                var nodes = doc.DocumentNode.SelectNodes("//img[not(@class='local')]")?.Where(d => d.GetAttributeValue("src", "") == srcUrl).ToArray();
                if (nodes != null && nodes.Length > 0)
                {
                    foreach (var node in nodes)
                    {
                        // A new node is created for every replacement because a single node cannot
                        // be placed at several positions in the tree.
                        var imgElement = CreateLocalImgElement(imageId, suffix, description);
                        node.ParentNode.ReplaceChild(imgElement, node);
                    }
                }

                // The body is written back and saved even when no node matched. Attach plus
                // Modified is needed because the context does not track.
                poem.Body = doc.DocumentNode.InnerHtml;
                context.Poems.Attach(poem);
                context.Entry(poem).State = EntityState.Modified;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// For use by data migration, to help rendering before the web app is restarted for referring new schema.
        /// </summary>
        /// <param name="baseUrl">e.g., https://localhost:44313</param>
        static HtmlNode CreateImgElement(string baseUrl, Guid imageId, string suffix, string description)
        {
            // The alt attribute is emitted only for a non-empty description, HTML-encoded. The
            // suffix gets a leading dot, so "png" gives "/api/files/file/{guid}.png".
            var alt = string.IsNullOrEmpty(description) ? string.Empty : @" alt=""" + WebUtility.HtmlEncode(description) + @"""";
            var sufFix = string.IsNullOrEmpty(suffix) ? string.Empty : "." + WebUtility.HtmlEncode(suffix);
            // Builds an absolute src from baseUrl, unlike the relative form below.
            return HtmlNode.CreateNode($"<img class=\"local\" src=\"{baseUrl}/api/files/file/{imageId}{sufFix}\"{alt} loading=\"lazy\" decoding=\"async\">");
        }

        static HtmlNode CreateLocalImgElement(Guid imageId, string suffix, string description)
        {
            var alt = string.IsNullOrEmpty(description) ? string.Empty : @" alt=""" + WebUtility.HtmlEncode(description) + @"""";
            var sufFix = string.IsNullOrEmpty(suffix) ? string.Empty : "." + WebUtility.HtmlEncode(suffix);
            // The src has no leading slash, so a browser resolves it against the address of the
            // page that shows the poem.
            return HtmlNode.CreateNode($"<img class=\"local\" src=\"api/files/file/{imageId}{sufFix}\"{alt} loading=\"lazy\" decoding=\"async\">");
        }


        public Dictionary<string, Guid[]> GetAllNotLocalImagesOfPoems()
        {
            using EF.PoemsContext context = NewContext();
            var allPoems = from d in context.Poems
                           select new Poem(d.Id) { Body = d.Body };
            return GetNotLocalImagesOfPoems(allPoems);
        }

        static Dictionary<string, Guid[]> GetNotLocalImagesOfPoems(IEnumerable<Poem> poems)
        {
            var list = new List<KeyValuePair<string, Guid>>();
            foreach (var poem in poems)
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(poem.Body);
                var nodes = doc.DocumentNode.SelectNodes("//img[not(@class='local')]");
                if (nodes != null && nodes.Count > 0)
                {
                    // Distinct makes a url repeated within one poem give one pair, and an img
                    // without src contributes "".
                    var urls = nodes.Select(d => d.GetAttributeValue("src", "")).Distinct().ToArray();
                    list.AddRange(urls.Select(url => new KeyValuePair<string, Guid>(url, poem.Id)));
                }
            }
            // Grouping by url maps each external url to the poems using it; a url found in poems A
            // and B gives [A, B].
            return list.GroupBy(d => d.Key, v => v.Value).ToArray().ToDictionary(d => d.Key, v => v.ToArray());
        }

        static string GetPlainText(Poem p)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(p.Body);
            var nodes = doc.DocumentNode.SelectNodes("//sup");
            if (nodes != null)
            {
                // Removing from the end keeps the remaining indexes valid while the sup elements
                // and their text are dropped from the result.
                for (var i = nodes.Count - 1; i >= 0; i--)
                {
                    nodes[i].Remove();
                }

            }

            return doc.DocumentNode.InnerText;
        }

        public void UpdatePlainTextOfHtmlPoems()
        {
            using EF.PoemsContext context = NewContext();
            // Only Html-type poems are processed, and ToArray loads them all before any update
            // runs.
            var poems = context.Poems.Where(p => p.BodyType == BodyType.Html).ToArray();
            foreach (var poem in poems)
            {
                poem.BodyPlain = GetPlainText(poem);
                poem.Modified = DateTime.UtcNow;
                context.Poems.Attach(poem);
                context.Entry(poem).State = EntityState.Modified;
                // Saving inside the loop commits each poem on its own, so poems saved earlier stay
                // updated if a later one fails.
                context.SaveChanges();
            }

        }


        public IDictionary<Guid, PoemBrief[]> ScanAllPoemsWithImageIds(Guid[] imageIds)
        {
            using EF.PoemsContext context = NewContext();
            // Full poems are loaded once and reused for every id, but each body is parsed again
            // for each id, so the work grows as ids times poems.
            var poems = context.Poems.ToArray();
            // Add throws if imageIds contains the same Guid twice.
            var picDic = new Dictionary<Guid, PoemBrief[]>(imageIds.Length);
            foreach (var imageId in imageIds)
            {
                picDic.Add(imageId, GetPoemBriefsWithLocalImageId(imageId, poems));
            }
            return picDic;
        }

        /// <returns>the number of rows of associations updated, and the number of pictures removed because not existed in local poems' images.</returns>
        public async Task<int> AuditAndReconcile(Guid[] imageIds)
        {
            // Compares where the HTML actually uses each image with the associations registered in
            // the database.
            IDictionary<Guid, PoemBrief[]> actualPicDic = ScanAllPoemsWithImageIds(imageIds);
            var registeredAssociations = picturesOperations.GetPoemCountOfRegisteredPictures();
            int count = 0;
            EF.PoemsContext context = NewContext();
            using (context)
            {
                foreach (var registeredAssociation in registeredAssociations)
                {
                    // A picture absent from imageIds is not audited: its row and poem links stay.
                    if (actualPicDic.TryGetValue(registeredAssociation.Id, out PoemBrief[] foundInActual))
                    {
                        if (foundInActual.Length == 0)
                        {
                            // A registered picture that no poem uses has its row deleted.
                            count += context.Database.ExecuteSqlRaw("delete from pictures where Id={0}", registeredAssociation.Id);
                        }
                        else if (registeredAssociation.Count == 0 && foundInActual.Length > 0)
                        {
                            // A picture with no registered links that poems do use gets one map
                            // row per poem.
                            foreach (var item in foundInActual)
                            {
                                await context.PictureMaps.AddAsync(new PoemPictureMap(item.Id, registeredAssociation.Id));
                            }
                            count += await context.SaveChangesAsync();
                        }
                        else
                        {
                            // Otherwise, links to poems that no longer contain the image are
                            // deleted; in this branch, poems that newly reference it get no new
                            // link.
                            foreach (var poemId in registeredAssociation.PoemIds)
                            {
                                if (!foundInActual.Any(d => d.Id == poemId))
                                {
                                    count += await context.Database.ExecuteSqlRawAsync("delete from poempicturemap where PoemId={0} and PictureId={1}", poemId, registeredAssociation.Id);
                                }
                            }
                        }
                    }
                }
                foreach (var imageId in imageIds)
                {
                    // An id with no registered entry gets a delete on pictures; SingleOrDefault
                    // throws if the registered list holds the same id twice.
                    if (registeredAssociations.SingleOrDefault(d => d.Id == imageId) == null)
                    {
                        count += await context.Database.ExecuteSqlRawAsync("delete from pictures where Id={0}", imageId);
                    }
                }

                // The total mixes rows affected by the raw deletes with entries written by
                // SaveChangesAsync.
                return count;
            }
        }


    }

}
