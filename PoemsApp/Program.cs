using Microsoft.EntityFrameworkCore;
using Pelridex.PoemsApp.EF;
using Pelridex.PoemsApp.Security;

var builder = WebApplication.CreateBuilder(args);

// One DbContextOptions for the whole program: the singleton of ApplicationDbContextOptions, and what UploadController gets.
var dbContextOptions = new DbContextOptionsBuilder<PoemsContext>().UseSqlite(builder.Configuration.GetConnectionString("Poems")).Options;
ApplicationDbContextOptions.Instance.Init(dbContextOptions);
builder.Services.AddSingleton(dbContextOptions);
builder.Services.AddControllers();
// The "Bearer" scheme, its settings read from Authentication:Schemes:Bearer.
builder.Services.AddAuthentication().AddJwtBearer();

var app = builder.Build();

using (var context = new PoemsContext(dbContextOptions))
{
    context.Database.EnsureCreated();
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
