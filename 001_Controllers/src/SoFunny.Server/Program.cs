/*
 * Configures controllers, SQLite storage and Identity API endpoints, prepares the database and
 * upload folders, then maps routes and runs the server.
 */
using Microsoft.EntityFrameworkCore;
using SoFunny.Server;
using SoFunny.Server.Data;
using SoFunny.Server.Models;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddIdentityApiEndpoints<ApplicationUser>()
    .AddEntityFrameworkStores<ApplicationDbContext>();

var app = builder.Build();

// EnsureCreated creates the schema only when the database has no tables, and leaves an existing
// schema unchanged.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
Directory.CreateDirectory(Constants.UploadDirectory);
Directory.CreateDirectory(Constants.AvatarDirectory);

app.MapIdentityApi<ApplicationUser>();
app.MapControllers();

app.Run();
