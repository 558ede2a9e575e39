/*
 * Tests of TagsOperations: add, get, update and delete, rejection of bad input, poem counts per
 * tag, and orphan cleanup. Link rows (PoemTagMap) are seeded straight through TestDatabase.Add,
 * sometimes with poem ids that have no Poem row, so the tests can tell real links from dangling
 * ones.
 */
using Pelridex.PoemsApp;
using Pelridex.PoemsApp.DAL;
using Pelridex.PoemsApp.Data;

namespace PoemsApp.Tests
{
    public class TagsOperationsTests
    {
        [Fact]
        public void AddGetUpdateAndGetAll()
        {
            using var db = new TestDatabase();
            var tags = new TagsOperations(db.Options);

            // Add answers the new id, which is filled in because the tag is given without one.
            var id = tags.Add(new Tag { Name = "love" });
            Assert.Equal("love", tags.Get(id)!.Name);

            // Update finds the tag by Id and renames it, so GetAll lists war and no longer love.
            tags.Update(new Tag { Id = id, Name = "war" });
            tags.Add(new Tag { Name = "peace" });

            Assert.Equal(new[] { "peace", "war" }, tags.GetAll().Select(d => d.Name).Order());
            // An unknown id answers null rather than throwing.
            Assert.Null(tags.Get(Guid.NewGuid()));
        }

        [Fact]
        public void DeleteRemovesTheTagAndItsLinks()
        {
            using var db = new TestDatabase();
            var tags = new TagsOperations(db.Options);
            var id = tags.Add(new Tag { Name = "love" });
            var otherId = tags.Add(new Tag { Name = "war" });
            // The poem ids here are random and have no Poem rows. Delete still counts the links
            // that point to the tag.
            db.Add(new PoemTagMap { PoemId = Guid.NewGuid(), TagId = id }, new PoemTagMap { PoemId = Guid.NewGuid(), TagId = id },
                new PoemTagMap { PoemId = Guid.NewGuid(), TagId = otherId });

            // 3 is the tag row plus its two links; the link of the other tag stays.
            Assert.Equal(3, tags.Delete(id));

            Assert.Null(tags.Get(id));
            using var context = db.NewContext();
            Assert.Equal(otherId, Assert.Single(context.TagMaps).TagId);
        }

        [Fact]
        public void AddRejectsNullTagExistingIdAndDuplicateName()
        {
            using var db = new TestDatabase();
            var tags = new TagsOperations(db.Options);
            tags.Add(new Tag { Name = "love" });

            Assert.Throws<AppArgumentNullException>(() => tags.Add(null!));
            // A tag that already carries an Id is refused as AppArgumentException, just as a null
            // tag is refused as AppArgumentNullException.
            Assert.Throws<AppArgumentException>(() => tags.Add(new Tag { Id = Guid.NewGuid(), Name = "war" }));
            // A duplicate name fails on the database's unique constraint, and the SQLite text is
            // appended after the "Unable to add tag. -- " prefix. After all three failures only
            // the first tag exists.
            var e = Assert.Throws<AppArgumentException>(() => tags.Add(new Tag { Name = "love" }));
            Assert.StartsWith("Unable to add tag. -- ", e.Message);
            Assert.Contains("UNIQUE constraint failed: Tags.Name", e.Message);
            Assert.Single(tags.GetAll());
        }

        [Fact]
        public void PoemCountOfTagsCountsOnlyExistingPoems()
        {
            using var db = new TestDatabase();
            var tags = new TagsOperations(db.Options);
            var a = tags.Add(new Tag { Name = "a" });
            var b = tags.Add(new Tag { Name = "b" });
            var poem1 = new Poem(Guid.NewGuid());
            var poem2 = new Poem(Guid.NewGuid());
            // Tag a has links to two existing poems and one to a missing poem. Tag b is linked
            // only to a missing poem.
            db.Add(poem1, poem2, new PoemTagMap { PoemId = poem1.Id, TagId = a }, new PoemTagMap { PoemId = poem2.Id, TagId = a },
                new PoemTagMap { PoemId = Guid.NewGuid(), TagId = a }, new PoemTagMap { PoemId = Guid.NewGuid(), TagId = b });

            // Tag b is left out entirely rather than listed with 0, and a counts 2 because the
            // link to the missing poem is not counted.
            var count = Assert.Single(tags.GetPoemCountOfTags());
            Assert.Equal(a, count.Id);
            Assert.Equal(2, count.Count);
        }

        [Fact]
        public void GetOrphanedAndDeleteOrphaned()
        {
            using var db = new TestDatabase();
            var tags = new TagsOperations(db.Options);
            var a = tags.Add(new Tag { Name = "a" });
            var b = tags.Add(new Tag { Name = "b" });
            var c = tags.Add(new Tag { Name = "c" });
            var poem = new Poem(Guid.NewGuid());
            // Only tag a is linked, so b and c are the orphans.
            db.Add(poem, new PoemTagMap { PoemId = poem.Id, TagId = a });

            var orphaned = tags.GetOrphaned().Select(d => d.Id).ToArray();
            Assert.Equal(new[] { b, c }.Order(), orphaned.Order());

            // An empty id list deletes nothing and answers 0.
            Assert.Equal(0, tags.DeleteOrphaned([]));
            Assert.Equal(2, tags.DeleteOrphaned(orphaned));
            Assert.Equal(a, Assert.Single(tags.GetAll()).Id);
        }
    }
}
