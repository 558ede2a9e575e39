/*
 * Tests of PicturesOperations and of PoemHtmlOperations.AuditAndReconcile. Each test seeds a fresh
 * TestDatabase through Add, runs one operation, and then reads rows back through a new context, so
 * the checks see what was saved to the file and not tracked entities.
 */
using System.IO.Compression;
using Pelridex.PoemsApp.DAL;
using Pelridex.PoemsApp.Data;

namespace PoemsApp.Tests
{
    public class PicturesOperationsTests
    {
        [Fact]
        public async Task UpdateContentReplacesTheContentOfThatPictureOnly()
        {
            using var db = new TestDatabase();
            // The second picture is there only to prove that the update touches just the row whose
            // id is passed.
            var picture = new Picture { ContentType = "image/png", Content = [1, 2] };
            var other = new Picture { ContentType = "image/png", Content = [3] };
            db.Add(picture, other);

            // The expected answer 1 is the number of pictures updated for the single id given.
            Assert.Equal(1, await new PicturesOperations(db.Options).UpdateContentAsync(picture.Id, [9, 8, 7]));

            using var context = db.NewContext();
            Assert.Equal(new byte[] { 9, 8, 7 }, context.Pictures.Single(d => d.Id == picture.Id).Content);
            Assert.Equal(new byte[] { 3 }, context.Pictures.Single(d => d.Id == other.Id).Content);
        }

        [Fact]
        public async Task PackAllImagesNamesEntriesByIdAndContentType()
        {
            using var db = new TestDatabase();
            var png = new Picture { ContentType = "image/png", Content = [1, 2] };
            var jpeg = new Picture { ContentType = "image/jpeg", Content = [3] };
            db.Add(png, jpeg);

            // PackAllImages answers the archive as a byte array, so it is read back through a
            // MemoryStream.
            using var archive = new ZipArchive(new MemoryStream(await new PicturesOperations(db.Options).PackAllImages()));

            // ReadBytes(16) asks for more bytes than either content holds, so each value is the
            // whole entry.
            var entries = archive.Entries.ToDictionary(d => d.Name, d => new BinaryReader(d.Open()).ReadBytes(16));
            Assert.Equal(2, entries.Count);
            // Entry names are the picture id plus the part of the content type after the slash:
            // image/png gives "{id}.png" and image/jpeg gives "{id}.jpeg".
            Assert.Equal(png.Content, entries[$"{png.Id}.png"]);
            Assert.Equal(jpeg.Content, entries[$"{jpeg.Id}.jpeg"]);
        }

        [Fact]
        public async Task AuditAndReconcileMatchesLinksToThePoems()
        {
            using var db = new TestDatabase();
            // Each picture has one role. unreferenced is in no body and no map. unlinked is in a's
            // body but has no map. staleLinked is in a's body and is mapped to both a and b,
            // although b's body has no image. notGiven is in a's body and mapped, but it is left
            // out of the ids passed in.
            Picture unreferenced = new(), unlinked = new(), staleLinked = new(), notGiven = new();
            db.Add(unreferenced, unlinked, staleLinked, notGiven);
            var a = new Poem(Guid.NewGuid()) { Body = $"<img class=\"local\" src=\"api/files/file/{unlinked.Id}.png\"><img class=\"local\" src=\"api/files/file/{staleLinked.Id}.png\"><img class=\"local\" src=\"api/files/file/{notGiven.Id}.png\">" };
            var b = new Poem(Guid.NewGuid()) { Body = "<p>no image</p>" };
            db.Add(a, b, new PoemPictureMap(a.Id, staleLinked.Id), new PoemPictureMap(b.Id, staleLinked.Id), new PoemPictureMap(a.Id, notGiven.Id));

            // The id list also holds a random guid that matches no picture.
            var count = await new PoemHtmlOperations(db.Options).AuditAndReconcile([unreferenced.Id, unlinked.Id, staleLinked.Id, Guid.NewGuid()]);

            Assert.Equal(3, count);
            using var context = db.NewContext();
            // Against the seed, only unreferenced is gone; notGiven stays because its id was not
            // passed.
            Assert.Equal(new[] { unlinked.Id, staleLinked.Id, notGiven.Id }.Order(), context.Pictures.Select(d => d.Id).ToArray().Order());
            // The stale (b, staleLinked) link is gone and an (a, unlinked) link is added. Both
            // sides are ordered, so row order does not matter.
            Assert.Equal(new[] { (a.Id, staleLinked.Id), (a.Id, unlinked.Id), (a.Id, notGiven.Id) }.Order(),
                context.PictureMaps.ToArray().Select(d => (d.PoemId, d.PictureId)).Order());
        }
    }
}
