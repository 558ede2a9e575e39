/*
 * Reads and writes picture rows through a fresh EF Core context built for each call from the
 * options the instance holds, so calls share no tracked state. It overwrites one picture's bytes
 * in place, exports all pictures as an in-memory zip, and lists the mapped poem ids for each
 * picture.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Pelridex.PoemsApp.Data;
using Microsoft.EntityFrameworkCore;

namespace Pelridex.PoemsApp.DAL
{
    public class PicturesOperations
    {
        readonly DbContextOptions<EF.PoemsContext> options;

        public PicturesOperations(DbContextOptions<EF.PoemsContext> options)
        {
            this.options = options;
        }

        EF.PoemsContext NewContext()
        {
            var context = new EF.PoemsContext(options);
            // Reads are not tracked, since results are handed back and the context is disposed
            // straight after.
            context.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            return context;
        }

        /// <returns>the number of pictures updated.</returns>
        public async Task<int> UpdateContentAsync(Guid id, byte[] content)
        {
            using EF.PoemsContext context = NewContext();
            // Runs one UPDATE in the database without loading the row, so an unknown id gives 0.
            return await context.Pictures.Where(d => d.Id == id).ExecuteUpdateAsync(s => s.SetProperty(d => d.Content, content));
        }

        /// <summary>
        /// Zip of the content of all pictures, each entry named {Id}.{subtype of ContentType}, as the upload of a zip takes them back.
        /// </summary>
        public async Task<byte[]> PackAllImages()
        {
            using EF.PoemsContext context = NewContext();
            var pictures = await context.Pictures.ToArrayAsync();
            using var stream = new MemoryStream();
            // The archive must be disposed before ToArray, so that its directory is written into
            // the stream.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var picture in pictures)
                {
                    // A ContentType of image/png gives the entry {Id}.png, while a null
                    // ContentType leaves the name ending in a dot.
                    var entry = archive.CreateEntry($"{picture.Id}.{picture.ContentType?.Split('/').Last()}");
                    using var entryStream = entry.Open();
                    await entryStream.WriteAsync(picture.Content ?? []);
                }
            }

            return stream.ToArray();
        }

        public PicturePoemCount[] GetPoemCountOfRegisteredPictures()
        {
            using EF.PoemsContext context = NewContext();
            // A picture with no map rows gets an empty PoemIds array.
            return context.Pictures.Select(p => new PicturePoemCount
            {
                Id = p.Id,
                PoemIds = context.PictureMaps.Where(m => m.PictureId == p.Id).Select(m => m.PoemId).ToArray(),
            }).ToArray();
        }
    }
}
