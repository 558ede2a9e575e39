/*
 * Reads and writes tags through short-lived EF Core contexts; every database call builds a fresh
 * no-tracking PoemsContext from the stored options and disposes it, so the options are the only
 * state kept between calls. Add and Update trace a DbUpdateException's text and rethrow it as
 * AppArgumentException. GetOrphaned uses GetPoemCountOfTags to find tags with no link to an
 * existing poem, and DeleteOrphaned removes given ids from the tags table only. Delete removes a
 * tag and its poemTagMap rows in one transaction.
 */
using Pelridex.PoemsApp.Data;
using Pelridex.PoemsApp.EF;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Pelridex.PoemsApp.DAL
{
    public class TagsOperations
    {
        readonly Microsoft.EntityFrameworkCore.DbContextOptions<PoemsContext> options;

        public TagsOperations(Microsoft.EntityFrameworkCore.DbContextOptions<PoemsContext> options)
        {
            this.options = options;
        }

        PoemsContext NewContext()
        {
            var context = new PoemsContext(options);
            // With no tracking, loaded tags are detached, which is why Update must attach and mark
            // the entity itself.
            context.ChangeTracker.QueryTrackingBehavior = Microsoft.EntityFrameworkCore.QueryTrackingBehavior.NoTracking;
            return context;
        }

        [return: NotNull]
        public Guid Add(Tag tag)
        {
            if (tag == null)
            {
                throw new AppArgumentNullException(nameof(tag));
            }

            // A non-empty Id means the key is already set, so only new tags pass; the Id returned
            // is the key the entity holds after SaveChanges.
            if (tag.Id != Guid.Empty)
            {
                throw new AppArgumentException($"This entity already has Id. Not good", nameof(tag));
            }

            using (var context = NewContext())
            {
                try
                {
                    context.Tags.Add(tag);
                    context.SaveChanges();
                    return tag.Id;
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateException e)
                {
                    var eText = e.ToErrorsText();
                    Trace.TraceError(eText);
                    throw new AppArgumentException("Unable to add tag. -- " + eText);
                }
            }
        }

        public void Update(Tag tag)
        {
            if (tag.Id.Equals(Guid.Empty))
            {
                throw new ArgumentException("Not an existing tag");
            }

            try
            {
                using (var context = NewContext())
                {
                    context.Tags.Attach(tag);
                    // Modified makes SaveChanges write every mapped column, so the passed tag must
                    // carry all current values, not just the changed ones.
                    context.Entry<Tag>(tag).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                    context.SaveChanges();
                }
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException e)
            {
                var eText = e.ToErrorsText();
                Trace.TraceError(eText);
                throw new AppArgumentException("Unable to update tag. -- " + eText);
            }
        }

        public Tag? Get(Guid id)
        {
            using (var context = NewContext())
            {
                return context.Tags.SingleOrDefault(d => d.Id == id);
            }
        }

        public int Delete(Guid id)
        {
            using (var context = NewContext())
            {
                using (var t = context.Database.BeginTransaction())
                {
                    try
                    {
                        // A DELETE by Id without loading the row first; 0 when no such tag.
                        var n1 = context.Tags.Where(d => d.Id == id).ExecuteDelete();
                        // ExecuteSqlRaw passes the {0} value as a parameter; the return is the
                        // total of both deletes, e.g. a tag linked to 3 poems gives 1 + 3 = 4.
                        var n2 = context.Database.ExecuteSqlRaw("delete from poemTagMap where TagId={0}", id);
                        t.Commit();
                        return n1 + n2;
                    }
                    catch (Exception)
                    {
                        // Rolling back undoes the tag delete if removing its map rows fails, so
                        // neither half stays applied alone.
                        t.Rollback();
                        throw;
                    }
                }
            }
        }

        public Tag[] GetAll()
        {
            using (var context = NewContext())
            {
                return context.Tags.ToArray();
            }
        }

        public int DeleteOrphaned(Guid[] ids)
        {
            if (ids is null || ids.Length == 0)
                return 0;

            using (var context = NewContext())
            {
                // Each id is written in "D" form inside double quotes, so two ids give
                // ("id1","id2") inside the IN list.
                var idsText = string.Join(',', ids.Select(k => "\"" + k.ToString("D") + "\""));
                // Note, this is to delete tags from `tags` table, not from `poemTagMap` table
                var sql = "delete from tags where id in (" + idsText + ");"; 
                return context.Database.ExecuteSqlRaw(sql);
            }
        }

        public Tag[] GetOrphaned()
        {
            // The counts come back as an array, so the used ids are already in memory when the
            // second context runs its query.
            var used = GetPoemCountOfTags().Select(d => d.Id);
            using (var context = NewContext())
            {
                var all = context.Tags.Select(d => d.Id);
                var notUsed = all.Where(d => !used.Any(k => k == d));
                return context.Tags.Where(d => notUsed.Any(k => k == d.Id)).ToArray();
            }
        }

        public TagPoemCount[] GetPoemCountOfTags()
        {
            using (var context = NewContext())
            {
                // The join with Poems drops map rows whose poem no longer exists, so a tag linked
                // only to missing poems gets no entry and counts as orphaned; tags with no links
                // never appear.
                var grouped = context.TagMaps.Join(context.Poems, m => m.PoemId, p => p.Id, (m, p) => new { m, p }).GroupBy(h => h.m.TagId, h => h.m);
                return grouped.Select(group => new TagPoemCount { Id = group.Key, Count = group.Count() }).ToArray();
            }
        }

    }
}
