/*
 * Tests of PoemHtmlOperations on Html poem bodies: looking up poems by local image id, turning one
 * external img into a local one, grouping external image urls by poem, and refilling BodyPlain. In
 * these bodies a local image carries class="local" and a src under api/files/file/. Each test
 * seeds poems through TestDatabase and reads results either from the return value or from a fresh
 * context.
 */
using Pelridex.PoemsApp.DAL;
using Pelridex.PoemsApp.Data;

namespace PoemsApp.Tests
{
    public class PoemHtmlOperationsTests
    {
        /// <summary>
        /// NewPoem defaults to Html because the operations tested here work on Html bodies; the
        /// plain-text case passes BodyType.PlainText explicitly.
        /// </summary>
        static Poem NewPoem(string title, string body, BodyType bodyType = BodyType.Html) =>
            new Poem(Guid.NewGuid()) { Title = title, Body = body, BodyType = bodyType };

        [Fact]
        public void ScanFindsPoemsWithLocalImages()
        {
            using var db = new TestDatabase();
            Guid x = Guid.NewGuid(), y = Guid.NewGuid(), z = Guid.NewGuid();
            var a = NewPoem("A", $"<p><img class=\"local\" src=\"api/files/file/{x}.png\"></p>");
            // b holds the same guid x, but in an external url without class local, so it must not
            // be found for x.
            var b = NewPoem("B", $"<p><img src=\"https://example.com/{x}.png\"></p>");
            // c's src has no extension, yet the scan still finds it under y.
            var c = NewPoem("C", $"<p><img class=\"local\" src=\"api/files/file/{y}\"></p>");
            db.Add(a, b, c);
            var operations = new PoemHtmlOperations(db.Options);

            var brief = Assert.Single(operations.ScanAllPoemsWithLocalImageId(x));
            Assert.Equal((a.Id, "A"), (brief.Id, brief.Title));

            // The result has a key for every id asked. z is present with an empty list rather than
            // missing.
            var found = operations.ScanAllPoemsWithImageIds([x, y, z]);
            Assert.Equal(a.Id, Assert.Single(found[x]).Id);
            Assert.Equal(c.Id, Assert.Single(found[y]).Id);
            Assert.Empty(found[z]);
        }

        [Fact]
        public void ReplaceExternalImageWithLocalReplacesOnlyNonLocalImagesOfThatSrc()
        {
            using var db = new TestDatabase();
            // Of the three imgs, only the first is external and has the target src. The second has
            // the same src but is already class local. The third has another src.
            var poem = NewPoem("A", "<p><img src=\"https://example.com/a.png\"><img class=\"local\" src=\"https://example.com/a.png\"><img src=\"https://example.com/b.png\"></p>");
            db.Add(poem);
            var imageId = Guid.NewGuid();

            new PoemHtmlOperations(db.Options).ReplaceExternalImageWithLocal(poem.Id, "https://example.com/a.png", imageId, "png", "a & b");

            using var context = db.NewContext();
            // The new img has class, src "api/files/file/{id}.{extension}", alt, loading and
            // decoding in that order. The alt "a & b" is written HTML-encoded as "a &amp; b".
            Assert.Equal($"<p><img class=\"local\" src=\"api/files/file/{imageId}.png\" alt=\"a &amp; b\" loading=\"lazy\" decoding=\"async\"><img class=\"local\" src=\"https://example.com/a.png\"><img src=\"https://example.com/b.png\"></p>",
                context.Poems.Single().Body);
        }

        [Fact]
        public void GetAllNotLocalImagesOfPoemsGroupsPoemsByUrl()
        {
            using var db = new TestDatabase();
            // Poem a names a.png twice, yet it appears once under that url below, so repeats
            // within one poem collapse.
            var a = NewPoem("A", "<img src=\"https://example.com/a.png\"><img src=\"https://example.com/a.png\"><img src=\"https://example.com/b.png\">");
            // b's local img adds no key; only non-local srcs are grouped.
            var b = NewPoem("B", "<img src=\"https://example.com/a.png\"><img class=\"local\" src=\"api/files/file/c.png\">");
            db.Add(a, b);

            var images = new PoemHtmlOperations(db.Options).GetAllNotLocalImagesOfPoems();

            Assert.Equal(new[] { "https://example.com/a.png", "https://example.com/b.png" }, images.Keys.Order());
            Assert.Equal(new[] { a.Id, b.Id }.Order(), images["https://example.com/a.png"].Order());
            Assert.Equal(a.Id, Assert.Single(images["https://example.com/b.png"]));
        }

        [Fact]
        public void UpdatePlainTextOfHtmlPoemsDropsSupAndLeavesOtherPoems()
        {
            using var db = new TestDatabase();
            var modified = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The footnote number in sup is dropped with its text, while other tags are stripped
            // and their text kept, giving "Roses are red".
            var html = NewPoem("A", "<p>Roses<sup>1</sup> are <b>red</b></p>");
            var plain = NewPoem("B", "<p>Violets</p>", BodyType.PlainText);
            // A fixed past Utc time on both poems makes any change to Modified detectable.
            html.Modified = plain.Modified = modified;
            db.Add(html, plain);

            // before is taken ahead of the call so that InRange can bound the new Modified from
            // both sides.
            var before = DateTime.UtcNow;
            new PoemHtmlOperations(db.Options).UpdatePlainTextOfHtmlPoems();

            using var context = db.NewContext();
            var updated = context.Poems.Single(d => d.Id == html.Id);
            Assert.Equal("Roses are red", updated.BodyPlain);
            Assert.Equal(DateTimeKind.Utc, updated.Modified.Kind);
            Assert.InRange(updated.Modified, before, DateTime.UtcNow);
            var untouched = context.Poems.Single(d => d.Id == plain.Id);
            // The plain-text poem gets no BodyPlain and keeps its old Modified.
            Assert.Null(untouched.BodyPlain);
            Assert.Equal(modified, untouched.Modified);
        }
    }
}
