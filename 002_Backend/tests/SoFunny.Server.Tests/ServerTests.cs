/*
 * End-to-end tests that run the server in memory on its own temporary content root, which holds
 * the database file and is deleted with the fixture. The upload is a small JPEG built with
 * ImageSharp, and the tests check that images come back as PNG by both header and content. Create,
 * comment and share calls return an "id", and the helpers use it to chain requests. The tests
 * cover comment threading, sharing, listing limits, multi-field search and the user routes. Every
 * test signs in as a new random user because all tests in the class share one database.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace SoFunny.Server.Tests;

public class ServerFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder, so fixtures do not share a root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sofunny002-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Points the server's content root at the temporary folder, so files stored under it are
        // removed along with the test data.
        builder.UseContentRoot(_root);
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={Path.Combine(_root, "test.db")};Pooling=False");
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Directory.Delete throws on a missing folder, so existence is checked first. The true
        // argument removes everything inside.
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }
}

public class ServerTests : IClassFixture<ServerFactory>
{
    /// <summary>
    /// Built once for the whole class and reused by every upload.
    /// </summary>
    private static readonly byte[] Jpeg = MakeJpeg();
    private readonly ServerFactory _factory;
    private string _email;

    public ServerTests(ServerFactory factory) => _factory = factory;

    #region Helpers
    private static byte[] MakeJpeg()
    {
        // A 4×3 all-red image is encoded as a real JPEG, so the server has a decodable picture to
        // convert.
        using var image = new Image<Rgba32>(4, 3, new Rgba32(255, 0, 0));
        using var stream = new MemoryStream();
        image.SaveAsJpeg(stream);
        return stream.ToArray();
    }

    private async Task<HttpClient> SignInAsync()
    {
        _email = $"{Guid.NewGuid():N}@example.com";
        var client = _factory.CreateClient();
        var login = new { email = _email, password = "Passw0rd!" };
        (await client.PostAsJsonAsync("/register", login)).EnsureSuccessStatusCode();
        var token = await ReadAsync(await client.PostAsJsonAsync("/login", login));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.GetProperty("accessToken").GetString());
        return client;
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task<Guid> NewPostAsync(HttpClient client, string title = "Funny cat", string tag = "cats")
    {
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(Jpeg), "File", "cat.jpg" },
            { new StringContent(title), "Title" },
            { new StringContent("A funny picture"), "Description" },
            { new StringContent(tag), "Tags" },
        };
        // The create response returns the new post's id directly as "id".
        return (await ReadAsync(await client.PostAsync("api/post/create", form))).GetProperty("id").GetGuid();
    }

    private static async Task<Guid> CommentAsync(HttpClient client, object comment)
    {
        // Returns the new comment's id, so replies can point at it as parentCommentId.
        return (await ReadAsync(await client.PostAsJsonAsync("api/post/comment", comment))).GetProperty("id").GetGuid();
    }

    private static async Task<JsonElement> PostInfoAsync(HttpClient client, Guid postId)
    {
        return await ReadAsync(await client.GetAsync($"api/post/info?postId={postId}"));
    }
    #endregion

    #region Post
    [Fact]
    public async Task UploadedJpegComesBackFromPhotoAsPng()
    {
        var client = await SignInAsync();
        var postId = await NewPostAsync(client);

        var response = await _factory.CreateClient().GetAsync($"api/post/photo?postId={postId}");
        Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
        // DetectFormat reads the bytes themselves, which proves the JPEG was re-encoded and not
        // just relabelled.
        Assert.Equal("PNG", Image.DetectFormat(await response.Content.ReadAsByteArrayAsync()).Name);
    }

    [Fact]
    public async Task CommentsAndRepliesOfOtherUsersShowInInfo()
    {
        var owner = await SignInAsync();
        // The owner's email is saved here because the next SignInAsync overwrites _email with the
        // other user's.
        var ownerEmail = _email;
        var postId = await NewPostAsync(owner);
        var other = await SignInAsync();

        var commentId = await CommentAsync(other, new { guid = postId, text = "So funny" });
        // The owner replies to the other user's comment, giving one comment and one reply from
        // different users.
        var replyId = await CommentAsync(owner, new { guid = postId, text = "Thanks", replyingToComment = true, parentCommentId = commentId });

        var info = await PostInfoAsync(owner, postId);
        Assert.Equal(ownerEmail, info.GetProperty("creatorName").GetString());
        var comments = info.GetProperty("comments").EnumerateArray().ToList();
        Assert.Equal(_email, comments.Single(c => c.GetProperty("id").GetGuid() == commentId).GetProperty("creatorName").GetString());
        // The reply appears in the same flat comments list as the parent, linked only by its
        // parentCommentId.
        Assert.Equal(commentId, comments.Single(c => c.GetProperty("id").GetGuid() == replyId).GetProperty("parentCommentId").GetGuid());
    }

    [Fact]
    public async Task CommentOnMissingPostOrParentIsNotFound()
    {
        var client = await SignInAsync();
        var postId = await NewPostAsync(client);

        var onMissingPost = await client.PostAsJsonAsync("api/post/comment", new { guid = Guid.NewGuid(), text = "Hi" });
        // Random Guids match no post or parent comment, and each case must give 404.
        var toMissingParent = await client.PostAsJsonAsync("api/post/comment", new { guid = postId, text = "Hi", replyingToComment = true, parentCommentId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NotFound, onMissingPost.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, toMissingParent.StatusCode);
    }

    [Fact]
    public async Task ShareMakesACopyOwnedByTheSharer()
    {
        var owner = await SignInAsync();
        var postId = await NewPostAsync(owner);
        var sharer = await SignInAsync();

        // Sharing another user's post returns the id of a new post.
        var sharedId = (await ReadAsync(await sharer.PostAsync($"api/post/share/{postId}", null))).GetProperty("id").GetGuid();

        var info = await PostInfoAsync(sharer, sharedId);
        // The copy keeps the title with a "Shared: " prefix and belongs to the sharer, who is now
        // _email.
        Assert.Equal("Shared: Funny cat", info.GetProperty("title").GetString());
        Assert.Equal(_email, info.GetProperty("creatorName").GetString());
    }

    [Theory]
    [InlineData("api/post/featured?count=50")]
    [InlineData("api/post/recent?count=300")]
    [InlineData("api/post/myposts")]
    public async Task ListingsShowTheNewPost(string url)
    {
        var client = await SignInAsync();
        var postId = await NewPostAsync(client);

        var posts = await ReadAsync(await client.GetAsync(url));
        Assert.Contains(posts.EnumerateArray(), p => p.GetProperty("id").GetGuid() == postId);
    }

    [Fact]
    public async Task FeaturedCountsThePostComments()
    {
        var client = await SignInAsync();
        var postId = await NewPostAsync(client);
        await CommentAsync(client, new { guid = postId, text = "So funny" });

        var posts = await ReadAsync(await client.GetAsync("api/post/featured?count=50"));
        // The featured listing reports a comment count per post. One comment gives 1.
        Assert.Equal(1, posts.EnumerateArray().Single(p => p.GetProperty("id").GetGuid() == postId).GetProperty("commentCount").GetInt32());
    }

    [Theory]
    [InlineData("api/post/featured?count=51")]
    [InlineData("api/post/recent?count=301")]
    public async Task ListingsRefuseCountsOverTheirLimits(string url)
    {
        var client = await SignInAsync();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task SearchFindsPostByTitleTagAndCommentText()
    {
        var client = await SignInAsync();
        // A 32-character hex Guid is split into three separate 8-character pieces, so each one can
        // match only its own post.
        var word = Guid.NewGuid().ToString("N");
        var byTitle = await NewPostAsync(client, title: $"Cat {word[..8]}");
        var byTag = await NewPostAsync(client, tag: word[8..16]);
        var byComment = await NewPostAsync(client);
        await CommentAsync(client, new { guid = byComment, text = $"Look {word[16..24]}" });

        foreach (var (query, postId) in new[] { (word[..8], byTitle), (word[8..16], byTag), (word[16..24], byComment) })
        {
            // The query is upper-cased while the stored text is lower-case hex, so search must
            // ignore case. Each of the title, tag and comment text must find only its own post.
            var posts = await ReadAsync(await client.GetAsync($"api/post/search?query={query.ToUpper()}"));
            Assert.Equal(postId, Assert.Single(posts.EnumerateArray()).GetProperty("id").GetGuid());
        }
    }
    #endregion

    #region User
    [Fact]
    public async Task StatusIsSetAndShownByMe()
    {
        var client = await SignInAsync();

        await ReadAsync(await client.PostAsJsonAsync("api/user/my-status", new { status = "Feeling funny" }));

        var me = await ReadAsync(await client.GetAsync("api/user/me"));
        Assert.Equal(_email, me.GetProperty("username").GetString());
        Assert.Equal("Feeling funny", me.GetProperty("status").GetString());
    }

    [Theory]
    [InlineData("api/user/list")]
    [InlineData("api/user/profile/{0}")]
    [InlineData("api/user/user-info?guid={0}")]
    public async Task UserRoutesShowTheUser(string url)
    {
        var client = await SignInAsync();
        // The user's own id comes from the me route and is then filled into the route templates.
        var userId = (await ReadAsync(await client.GetAsync("api/user/me"))).GetProperty("id").GetGuid();

        var body = await ReadAsync(await client.GetAsync(string.Format(url, userId)));
        // The list route returns an array, from which this user's entry is picked by id. The other
        // routes return a single object.
        var user = body.ValueKind == JsonValueKind.Array ? body.EnumerateArray().Single(u => u.GetProperty("id").GetGuid() == userId) : body;
        Assert.Equal(_email, user.GetProperty("userName").GetString());
    }

    [Fact]
    public async Task UploadedAvatarIsServedAsPngAndInUserInfo()
    {
        var client = await SignInAsync();
        var form = new MultipartFormDataContent { { new ByteArrayContent(Jpeg), "file", "me.jpg" } };

        var path = (await ReadAsync(await client.PostAsync("api/user/my-avatar", form))).GetProperty("avatarPath").GetString();

        // The avatar is fetched with no token, so the returned path is served without sign-in.
        var response = await _factory.CreateClient().GetAsync(path);
        Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
        var png = await response.Content.ReadAsByteArrayAsync();
        Assert.Equal("PNG", Image.DetectFormat(png).Name);
        // If the path starts with '/', Split gives an empty first element, so index 2 is the
        // second path segment, which is used here as the user id.
        var info = await ReadAsync(await client.GetAsync($"api/user/user-info?guid={path.Split('/')[2]}"));
        // user-info embeds the avatar as a data URL holding the same PNG bytes that the avatar
        // path serves.
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), info.GetProperty("avatarBase64").GetString());
    }
    #endregion
}
