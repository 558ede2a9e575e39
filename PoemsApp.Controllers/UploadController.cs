/*
 * Accepts authenticated uploads of picture data and returns a zip of all stored images. One
 * endpoint stores a new picture from the first form file, guesses its content type from the
 * leading bytes, and links it to a poem. Two others replace the content of existing pictures,
 * taking each picture id from a file name: one reads several form files, the other reads the
 * entries of a single zip. New pictures are written through a PoemsContext opened per request,
 * while content updates and packing go through one PicturesOperations built from the same options.
 * Every body is fully buffered in memory before it is stored.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Pelridex.PoemsApp.EF;
using Pelridex.PoemsApp.Data;
using Microsoft.AspNetCore.Http;
using System.IO.Compression;
using Pelridex.PoemsApp.DAL;

namespace PoemsApp.Controllers
{
    /// <summary>
    /// Uploading files in batch
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Route("api/[controller]")]
    public class UploadController : ControllerBase
    {
        /// <summary>
        /// Options are kept so each upload can open its own short-lived context, which is disposed
        /// before the call returns.
        /// </summary>
        readonly DbContextOptions<PoemsContext> dbContextOptions;
        readonly PicturesOperations picturesOperations;

        public UploadController(DbContextOptions<PoemsContext> dbContextOptions)
        {
            this.dbContextOptions = dbContextOptions;
            // Built from the same options, so both write paths reach the same database.
            picturesOperations = new PicturesOperations(dbContextOptions);
        }

        /// <summary>
        /// Upload a single file and attach it to a poem.
        /// </summary>
        /// <param name="poemId"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="files"></param>
        /// <returns></returns>
        [HttpPost, Route("upload")]
        public async Task<Guid> UploadFile([FromQuery] Guid poemId, [FromQuery] string name, [FromQuery] string description, [FromForm] List<IFormFile> files)
        {
            // Only the first form file is used and any others are ignored. An empty list or an
            // empty first file ends in ArgumentException instead of an id.
            if (files.Count == 0)
                throw new ArgumentException("No file.");

            var file = files[0];
            if (file.Length > 0)
            {
                using (var ms = new MemoryStream())
                {
                    file.CopyTo(ms);
                    var content = ms.ToArray();
                    var contentType = "image/" + GetImageType(content);
                    // A null or empty name falls back to the uploaded file's own name.
                    var picture = new Picture() { Content = content, ContentType = contentType, Name = string.IsNullOrEmpty(name) ? file.FileName : name, Description = description };

                    using (var context = new PoemsContext(dbContextOptions))
                    {
                        await context.Pictures.AddAsync(picture);
                        // The picture is saved before the map row is built from picture.Id, so the
                        // link is created only after the picture row is stored.
                        await context.SaveChangesAsync();
                        await context.PictureMaps.AddAsync(new PoemPictureMap(poemId, picture.Id));
                        await context.SaveChangesAsync();
                        return picture.Id;
                    }
                }
            }
            else
            {
                throw new ArgumentException("file length zero.");
            }
        }

        [HttpPost, Route("uploadFiles")]
        public async Task<int> UploadFiles([FromForm] List<IFormFile> files)
        {
            if (files.Count == 0)
                throw new ArgumentException("No file.");
            // Zero-length files are skipped silently and are not counted.
            var count = 0;

            foreach (var file in files)
            {
                if (file.Length > 0)
                {
                    using (var ms = new MemoryStream())
                    {
                        file.CopyTo(ms);
                        var fileName = Path.GetFileNameWithoutExtension(file.FileName);
                        // The name without its extension must parse as a Guid, as in "<guid>.png".
                        // Any other name throws FormatException, and files updated before it stay
                        // updated.
                        var id = Guid.Parse(fileName);
                        var bytes = ms.ToArray();
                        // The update's result is discarded, so count rises for every non-empty
                        // file handled here.
                        _ = await picturesOperations.UpdateContentAsync(id, bytes);
                        count++;
                    }
                }
            }

            return count;
        }

        [HttpPost, Route("uploadFilesInZip")]
        public async Task<int> UploadZipFileForImages([FromForm] List<IFormFile> files)
        {
            if (files.Count == 0)
                throw new ArgumentException("No file.");

            // Only the first form file is read, and it is treated as the archive.
            var formFile = files[0];
            var count = 0;
            using (var archiveStream = new MemoryStream())
            {
                // stream with the file named file.zip
                formFile.CopyTo(archiveStream);
                using (var archive = new ZipArchive(archiveStream))
                {
                    // loop through all the entries in the zip file
                    foreach (var entryInArchive in archive.Entries)
                    {
                        // A folder entry has an empty name and no content.
                        if (string.IsNullOrEmpty(entryInArchive.Name))
                            continue;

                        // Find the file name without any extension (jpg, png, etc.)
                        var fileName = Path.GetFileNameWithoutExtension(entryInArchive.Name);

                        // Entries follow the same Guid naming rule as loose uploads. Only the
                        // entry's own name is used, so folder paths inside the zip are ignored.
                        var id = Guid.Parse(fileName);
                        using (var entryStream = entryInArchive.Open())
                        {
                            using (var ms = new MemoryStream())
                            {
                                entryStream.CopyTo(ms);
                                var bytes = ms.ToArray();
                                // Entries are written one at a time, so a failing entry stops the
                                // loop while earlier entries stay written.
                                _ = await picturesOperations.UpdateContentAsync(id, bytes);
                                count++;
                            }
                        }
                    }
                }
            }

            return count;
        }

        [HttpGet("allFilesInZip")]
        public async Task<IActionResult> GetAllFilesInZip()
        {
            // The packed archive bytes become the response body with a zip content type.
            var content = await picturesOperations.PackAllImages();
            return File(content, "application/zip");
        }

        static string GetImageHeaderInfo(byte[] bytes)
        {
            // Null input or fewer than 8 bytes yields an empty string, which matches no prefix
            // below, so the type falls back to jpeg.
            if (bytes == null || bytes.Length < 8)
                return "";

            var stringBuilder = new System.Text.StringBuilder();
            for (var i = 0; i < 8; i++)
            {
                // Each byte becomes two uppercase hex digits, giving a 16-character string such as
                // "89504E470D0A1A0A" for a PNG header.
                stringBuilder.Append(bytes[i].ToString("X2"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Don't use the simplest methods to determine image types. Some of them are not accurate.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        static string GetImageType(byte[] bytes)
        {
            var headerInfo = GetImageHeaderInfo(bytes).ToUpper();
            // Prefixes are compared as hex text, so "FFD8FFE" checks the first three bytes plus
            // the high nibble of the fourth.
            if (headerInfo.StartsWith("FFD8FFE")) //JPEG(jpeg, jpg)	FF D8 FF E0 00 10 4A 46 49 46 00 01	ÿØÿà..JFIF..
                return "jpeg"; //note, this means many another subtypes!

            if (headerInfo.StartsWith("49492A") || headerInfo.StartsWith("4D4D002A")) //Tag Image File(tif, tiff)	49 49 2A 00 or 4D 4D 00 2A
                return "tiff";

            if (headerInfo.StartsWith("424D")) //Windows Bitmap : Bitmap bmp BM 424D
                return "bmp";

            if (headerInfo.StartsWith("474946")) //GIF:Graphical Interchange Format (GIF): A lossless limited color palette format    GIF GIF87a or GIF89a  474946
                return "gif";

            if (headerInfo.StartsWith("89504E470D0A1A0A")) //PNG (Portable Network Graphics): A lossless limited color palette format, alpha channel support: png	89 50 4E 47 0D 0A 1A 0A	
                return "png";

            // Anything unmatched, including short or empty input, is labelled jpeg.
            return "jpeg";
        }
    }
}
