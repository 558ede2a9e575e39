/*
 * Runs the upload endpoints through the program itself with WebApplicationFactory. The factory
 * points the "Poems" connection string at a TestDatabase file and sets up the Bearer scheme with
 * issuer, audience and a random signing key. NewClient signs a token that matches those settings.
 * Tests seed pictures through db, call one endpoint, then check the response and the database.
 * Dispose shuts the host down before the file is removed.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Pelridex.PoemsApp.Data;

namespace PoemsApp.Tests
{
    /// <summary>
    /// The web API through the program itself, on a database file of its own, with a token signed by a key handed to its configuration.
    /// </summary>
    public sealed class UploadApiTests : IDisposable
    {
        /// <summary>
        /// Png is the content of every seeded and uploaded picture here, and it is compared whole
        /// after each round trip.
        /// </summary>
        static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2];
        readonly TestDatabase db = new();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own key and database
        /// file.
        /// </summary>
        readonly byte[] key = RandomNumberGenerator.GetBytes(32);
        readonly WebApplicationFactory<Program> factory;

        public UploadApiTests()
        {
            // UseSetting overrides configuration before Program runs, so the connection string and
            // AddJwtBearer read these values. ValidAudiences:0 and SigningKeys:0 are the first
            // entries of arrays.
            factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
                .UseSetting("ConnectionStrings:Poems", db.ConnectionString)
                .UseSetting("Authentication:Schemes:Bearer:ValidIssuer", "tests")
                .UseSetting("Authentication:Schemes:Bearer:ValidAudiences:0", "poems")
                .UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Issuer", "tests")
                .UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Value", Convert.ToBase64String(key)));
        }

        HttpClient NewClient()
        {
            var client = factory.CreateClient();
            // Issuer and audience match the configured values, and the token is signed with the
            // same key, so the Bearer scheme accepts it.
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = "tests",
                Audience = "poems",
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256),
            });
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        static MultipartFormDataContent Files(params (string name, byte[] content)[] files)
        {
            var form = new MultipartFormDataContent();
            foreach (var (name, content) in files)
            {
                // Every file goes under the form field "files", with name as its file name.
                form.Add(new ByteArrayContent(content), "files", name);
            }
            return form;
        }

        Picture AddPicture()
        {
            var picture = new Picture { ContentType = "image/png", Content = Png };
            db.Add(picture);
            return picture;
        }

        Picture GetPicture(Guid id)
        {
            using var context = db.NewContext();
            return context.Pictures.Single(d => d.Id == id);
        }

        [Fact]
        public async Task UploadStoresThePictureAndLinksItToThePoem()
        {
            var poemId = Guid.NewGuid();
            // The name is empty and the description is "rose". The assertions expect the stored
            // Name to be the uploaded file name rose.png.
            var response = await NewClient().PostAsync($"api/upload/upload?poemId={poemId}&name=&description=rose", Files(("rose.png", Png)));

            // The body is the id as a JSON string, so the quotes are trimmed before parsing.
            var id = Guid.Parse((await response.Content.ReadAsStringAsync()).Trim('"'));
            var picture = GetPicture(id);
            Assert.Equal(("rose.png", "rose", "image/png"), (picture.Name, picture.Description, picture.ContentType));
            Assert.Equal(Png, picture.Content);
            using var context = db.NewContext();
            // The upload also adds one picture map for poemId, although no Poem row with that id
            // exists.
            Assert.Equal(poemId, Assert.Single(context.PictureMaps.Where(d => d.PictureId == id)).PoemId);
        }

        [Fact]
        public async Task UploadOfAnEmptyFileFails()
        {
            // An empty file answers 500 with a message containing "file length zero.", and no
            // picture row is written.
            var response = await NewClient().PostAsync($"api/upload/upload?poemId={Guid.NewGuid()}&name=a", Files(("a.png", [])));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("file length zero.", await response.Content.ReadAsStringAsync());
            using var context = db.NewContext();
            Assert.Empty(context.Pictures);
        }

        [Fact]
        public async Task UploadFilesReplacesContentByFileName()
        {
            var picture = AddPicture();

            // The file name is the picture id with a .gif extension, while the picture is stored
            // as image/png. The content is still replaced, and the body "1" is the count of
            // pictures updated.
            var response = await NewClient().PostAsync("api/upload/uploadFiles", Files(($"{picture.Id}.gif", [7, 7])));

            Assert.Equal("1", await response.Content.ReadAsStringAsync());
            Assert.Equal(new byte[] { 7, 7 }, GetPicture(picture.Id).Content);
        }

        [Fact]
        public async Task UploadFilesInZipReplacesContentByEntryNameAndSkipsFolders()
        {
            var picture = AddPicture();
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // The folder entry "pictures/" is skipped. The file entry inside it is matched by
                // its name without the folder path.
                archive.CreateEntry("pictures/");
                using var entry = archive.CreateEntry($"pictures/{picture.Id}.png").Open();
                entry.Write([5, 6]);
            }

            var response = await NewClient().PostAsync("api/upload/uploadFilesInZip", Files(("all.zip", zip.ToArray())));

            Assert.Equal("1", await response.Content.ReadAsStringAsync());
            Assert.Equal(new byte[] { 5, 6 }, GetPicture(picture.Id).Content);
        }

        [Fact]
        public async Task AllFilesInZipAnswersAZipOfEveryPicture()
        {
            var picture = AddPicture();

            var response = await NewClient().GetAsync("api/upload/allFilesInZip");

            Assert.Equal("application/zip", response.Content.Headers.ContentType!.MediaType);
            using var archive = new ZipArchive(await response.Content.ReadAsStreamAsync());
            var entry = Assert.Single(archive.Entries);
            Assert.Equal($"{picture.Id}.png", entry.Name);
            // ReadBytes(64) asks for more than Png holds, so it reads the whole entry.
            Assert.Equal(Png, new BinaryReader(entry.Open()).ReadBytes(64));
        }

        [Fact]
        public async Task EveryEndpointAnswers401WithoutAToken()
        {
            // This client sends no Authorization header, so every endpoint must refuse it with
            // 401.
            var client = factory.CreateClient();
            var responses = new[]
            {
                await client.PostAsync($"api/upload/upload?poemId={Guid.NewGuid()}", Files(("a.png", Png))),
                await client.PostAsync("api/upload/uploadFiles", Files(("a.png", Png))),
                await client.PostAsync("api/upload/uploadFilesInZip", Files(("a.zip", Png))),
                await client.GetAsync("api/upload/allFilesInZip"),
            };

            Assert.All(responses, d => Assert.Equal(HttpStatusCode.Unauthorized, d.StatusCode));
        }

        public void Dispose()
        {
            // The factory goes first so the host stops using the file before db deletes it.
            factory.Dispose();
            db.Dispose();
        }
    }
}
