/*
 * Starts the server with wwwroot as web root, registers controllers, SQLite storage and Identity
 * API endpoints, creates the schema when absent, serves wwwroot as static files of any type, then
 * maps routes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using SoFunny.Server.Data;
using SoFunny.Server.Models;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = "wwwroot" });

// The folder is made first because PhysicalFileProvider throws when its root directory does not
// exist.
Directory.CreateDirectory(builder.Environment.WebRootPath);
builder.Environment.WebRootFileProvider = new PhysicalFileProvider(builder.Environment.WebRootPath);

builder.Services.AddControllers();
builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddIdentityApiEndpoints<ApplicationUser>()
    .AddEntityFrameworkStores<ApplicationDbContext>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();

// Avatars are PNG files saved without an extension
app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true, DefaultContentType = "image/png" });
app.MapIdentityApi<ApplicationUser>();
app.MapControllers();

app.Run();
