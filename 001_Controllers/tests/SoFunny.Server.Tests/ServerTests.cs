/*
 * End-to-end tests that host the server in memory with WebApplicationFactory and talk to it over
 * HTTP. All tests in the class share one factory and one temporary database, so each test
 * registers a fresh user with a random email and uses random tags so its rows can be told apart.
 * Helpers register and log in, send multipart post uploads and comments, and read JSON only after
 * asserting a 200 status. UpdateDb writes to the database directly to set up states the API is not
 * asked to create in these tests, such as hidden posts and the moderator role.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SoFunny.Server.Data;
using Xunit;

namespace SoFunny.Server.Tests
{
    public class ServerFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// A new Guid per factory gives every fixture its own database file, so separate test
        /// classes never share data.
        /// </summary>
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"sofunny001-{Guid.NewGuid():N}.db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Pooling is turned off so that no pooled connection keeps the file open when Dispose
            // deletes it.
            builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={_dbPath};Pooling=False");
        }

        protected override void Dispose(bool disposing)
        {
            // The host is shut down before the file is removed. File.Delete does nothing if the
            // file is already gone.
            base.Dispose(disposing);
            File.Delete(_dbPath);
        }
    }

    public class ServerTests : IClassFixture<ServerFactory>
    {
        /// <summary>
        /// A few fixed bytes are uploaded as the file. The photo and avatar tests compare the
        /// served content with them byte for byte.
        /// </summary>
        private static readonly byte[] Image = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        private readonly ServerFactory _factory;
        /// <summary>
        /// Each SignInAsync call overwrites this field. In tests with two users it holds the email
        /// of the last one signed in, and MakeModerator and the email assertions act on that user.
        /// </summary>
        private string _email;

        public ServerTests(ServerFactory factory) => _factory = factory;

        #region Helpers
        /// <summary>
        /// Registers, then logs in with the same credentials and puts the returned accessToken on
        /// the client as a Bearer header. Later requests from this client then act as the new user.
        /// </summary>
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

        /// <summary>
        /// The status is asserted first, so a failed call shows up as a status mismatch and not as
        /// a JSON parse error.
        /// </summary>
        private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        /// <summary>
        /// Every tag is added as its own "Tags" part, so several tags arrive as one repeated field.
        /// The file name decides the extension the server checks.
        /// </summary>
        private static Task<HttpResponseMessage> CreatePostAsync(HttpClient client, string title, string fileName = "cat.png", params string[] tags)
        {
            var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(Image), "File", fileName },
                { new StringContent(title), "Title" },
                { new StringContent("A funny picture"), "Description" },
            };
            foreach (var tag in tags)
                form.Add(new StringContent(tag), "Tags");
            return client.PostAsync("api/post/create", form);
        }

        private static async Task<Guid> NewPostAsync(HttpClient client, params string[] tags)
        {
            var path = (await ReadAsync(await CreatePostAsync(client, "Funny cat", "cat.png", tags))).GetProperty("path").GetString();
            // The post id is taken as the text after the first '=' in the returned path.
            return Guid.Parse(path.Split('=')[1]);
        }

        private static async Task<JsonElement> PostInfoAsync(HttpClient client, Guid postId)
        {
            return await ReadAsync(await client.GetAsync($"api/post/info?postId={postId}"));
        }

        /// <summary>
        /// Uses its own DI scope, so this DbContext is separate from the server's request contexts.
        /// SaveChanges commits whatever the action changed.
        /// </summary>
        private void UpdateDb(Action<ApplicationDbContext> update)
        {
            using var scope = _factory.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            update(db);
            db.SaveChanges();
        }

        /// <summary>
        /// The client keeps its old token afterwards. The moderator tests still pass with it, so
        /// the server must read the role from the database on each request.
        /// </summary>
        private void MakeModerator() => UpdateDb(db => db.Users.Single(u => u.Email == _email).Role = "Moderator");

        /// <summary>
        /// Returns the raw response without checking it, so tests can assert refusal statuses and
        /// message bodies.
        /// </summary>
        private static Task<HttpResponseMessage> CommentAsync(HttpClient client, object comment)
        {
            return client.PostAsJsonAsync("api/post/comment", comment);
        }
        #endregion

        #region Post
        [Fact]
        public async Task CreatedPostComesBackInInfo()
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client, "Cats");

            var info = await PostInfoAsync(client, postId);
            Assert.Equal("Funny cat", info.GetProperty("title").GetString());
            Assert.Equal(_email, info.GetProperty("userName").GetString());
            // The tag was sent as "Cats" and comes back as "cats", so tags are stored in lower
            // case.
            Assert.Equal("cats", info.GetProperty("tags")[0].GetString());
        }

        /// <summary>
        /// Each bad input must give 400 with this exact plain-text body: an empty title, or an
        /// extension outside the allowed image list.
        /// </summary>
        [Theory]
        [InlineData("", "cat.png", "Post title is required.")]
        [InlineData("Funny cat", "cat.exe", "Invalid file extension.")]
        public async Task CreateRefusesBadInput(string title, string fileName, string message)
        {
            var client = await SignInAsync();
            var response = await CreatePostAsync(client, title, fileName);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(message, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PhotoReturnsUploadedBytesAnd304OnMatchingETag()
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client);

            // The photo is fetched by a client with no token, so a visible post's image needs no
            // sign-in. The content type follows the .png upload name.
            var response = await _factory.CreateClient().GetAsync($"api/post/photo?postId={postId}");
            Assert.Equal(Image, await response.Content.ReadAsByteArrayAsync());
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);

            var request = new HttpRequestMessage(HttpMethod.Get, $"api/post/photo?postId={postId}");
            // The ETag is the post id in quotes. Sending it back as If-None-Match must return 304
            // with no body.
            request.Headers.TryAddWithoutValidation("If-None-Match", $"\"{postId}\"");
            Assert.Equal(HttpStatusCode.NotModified, (await client.SendAsync(request)).StatusCode);
        }

        [Fact]
        public async Task HiddenPostIsShownToItsOwnerOnly()
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client, "Hidden");
            // The flag is set straight in the database. The API calls in these tests never hide a
            // post.
            UpdateDb(db => db.Posts.Find(postId).IsHidden = true);
            var other = await SignInAsync();

            // Anonymous and non-owner requests get 403 for the photo and the info, while the owner
            // gets 200 for both.
            Assert.Equal(HttpStatusCode.Forbidden, (await _factory.CreateClient().GetAsync($"api/post/photo?postId={postId}")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"api/post/photo?postId={postId}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"api/post/info?postId={postId}")).StatusCode);
            await PostInfoAsync(client, postId);
            // %23 is "#", so this is a tag search. The hidden post must not appear in another
            // user's results.
            Assert.Empty((await ReadAsync(await other.GetAsync("api/post/search?query=%23hidden"))).EnumerateArray());
        }

        [Theory]
        [InlineData("api/post/featured?count=1000")]
        [InlineData("api/post/recent?count=1000")]
        [InlineData("api/post/myposts")]
        public async Task ListingsShowTheNewPost(string url)
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client);

            var posts = await ReadAsync(await client.GetAsync(url));
            Assert.Contains(posts.EnumerateArray(), p => p.GetProperty("postId").GetGuid() == postId);
        }

        [Fact]
        public async Task SearchFindsPostsByWordsAndByTag()
        {
            var client = await SignInAsync();
            // Twelve random hex characters give a tag that no other post carries.
            var tag = Guid.NewGuid().ToString("N")[..12];
            var postId = await NewPostAsync(client, tag);
            // This second post also has "funny" in its title but lacks the tag.
            await NewPostAsync(client);

            foreach (var query in new[] { $"funny {tag}", $"%23{tag}" })
            {
                // Both the word query and the #tag query must return only the tagged post. The
                // word search therefore needs every word to match, not just any one.
                var posts = await ReadAsync(await client.GetAsync($"api/post/search?query={query}&sortOrder=DateDesc"));
                Assert.Equal(postId, Assert.Single(posts.EnumerateArray()).GetProperty("postId").GetGuid());
            }
            // %21%21 is "!!", a query with no searchable words, and it must be refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/post/search?query=%21%21")).StatusCode);
        }

        [Fact]
        public async Task ShareIsAllowedToTheOwnerOnly()
        {
            var owner = await SignInAsync();
            var postId = await NewPostAsync(owner);
            var other = await SignInAsync();

            // Sharing is allowed only for the post's owner. Any other user gets 403.
            Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync($"api/post/share/{postId}", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await other.PostAsync($"api/post/share/{postId}", null)).StatusCode);
        }
        #endregion

        #region Comment
        [Fact]
        public async Task ReplyShowsUnderItsParentComment()
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client);
            Assert.Equal(HttpStatusCode.OK, (await CommentAsync(client, new { guid = postId, text = "So funny" })).StatusCode);
            var parentId = (await PostInfoAsync(client, postId)).GetProperty("comments")[0].GetProperty("commentId").GetGuid();

            // The reply sends no post guid, only the parent comment's id, so the server finds the
            // post through the parent.
            Assert.Equal(HttpStatusCode.OK, (await CommentAsync(client, new { text = "Thanks", replyingToComment = true, parentCommentId = parentId })).StatusCode);

            var parent = (await PostInfoAsync(client, postId)).GetProperty("comments").EnumerateArray().Single(c => c.GetProperty("commentId").GetGuid() == parentId);
            // Replies are nested under the parent in its childComments array and are not counted
            // as separate top-level comments.
            Assert.Equal("Thanks", Assert.Single(parent.GetProperty("childComments").EnumerateArray()).GetProperty("text").GetString());
        }

        [Fact]
        public async Task ModeratorCommentIsStored()
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client);
            // The role change comes after the post is made, so the comment below is the first one
            // sent as a moderator.
            MakeModerator();

            Assert.Equal(HttpStatusCode.OK, (await CommentAsync(client, new { guid = postId, text = "Mod says hi" })).StatusCode);
            Assert.Equal("Mod says hi", (await PostInfoAsync(client, postId)).GetProperty("comments")[0].GetProperty("text").GetString());
        }

        [Fact]
        public async Task BannedWordsAreRefusedAndBanAfterViolationsInARow()
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client);

            // Each of the BadWordsBan (3) tries contains a banned word, is refused with the same
            // message and must not be stored.
            for (var i = 0; i < SecurityConfiguration.BadWordsBan; i++)
            {
                var refused = await CommentAsync(client, new { guid = postId, text = "Damn this" });
                Assert.Equal("Comment contains inappropriate content.", await refused.Content.ReadAsStringAsync());
            }
            // After 3 refusals in a row, even a clean comment is refused with the ban message.
            var banned = await CommentAsync(client, new { guid = postId, text = "Nice one" });
            Assert.Equal("You are banned from commenting.", await banned.Content.ReadAsStringAsync());
            // Zero comments proves that none of the four attempts was saved.
            Assert.Equal(0, (await PostInfoAsync(client, postId)).GetProperty("comments").GetArrayLength());
        }
        #endregion

        #region Vote
        [Fact]
        public async Task PostVoteIsSwitchedAndToggledOff()
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client);

            // The score changes as 0 → 1 after an upvote, to -1 when the vote switches to down,
            // and back to 0 when the same downvote is sent again.
            foreach (var (isUpvote, score) in new[] { (true, 1), (false, -1), (false, 0) })
            {
                var result = await ReadAsync(await client.PostAsJsonAsync("api/vote/post", new { targetId = postId, isUpvote }));
                Assert.Equal(score, result.GetProperty("score").GetInt32());
            }
        }

        [Fact]
        public async Task RepeatedCommentVoteIsRefused()
        {
            var client = await SignInAsync();
            var postId = await NewPostAsync(client);
            await CommentAsync(client, new { guid = postId, text = "So funny" });
            var commentId = (await PostInfoAsync(client, postId)).GetProperty("comments")[0].GetProperty("commentId").GetGuid();

            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/vote/comment", new { targetId = commentId, isUpvote = true })).StatusCode);
            // For comments a repeated identical vote is refused with 400 and does not toggle. The
            // score stays at 1.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/vote/comment", new { targetId = commentId, isUpvote = true })).StatusCode);
            Assert.Equal(1, (await PostInfoAsync(client, postId)).GetProperty("comments")[0].GetProperty("score").GetInt32());
        }
        #endregion

        #region User
        [Fact]
        public async Task StatusIsSetAndShownByMe()
        {
            var client = await SignInAsync();

            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/user/my-status", new { status = "Feeling funny" })).StatusCode);
            // A status with a banned word gets 400 and must not replace the earlier status, as the
            // me check below confirms.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/user/my-status", new { status = "shit day" })).StatusCode);

            var me = await ReadAsync(await client.GetAsync("api/user/me"));
            Assert.Equal(_email, me.GetProperty("username").GetString());
            Assert.Equal("Feeling funny", me.GetProperty("status").GetString());
        }

        [Fact]
        public async Task UserListIsForModeratorsOnly()
        {
            var client = await SignInAsync();
            // A plain user gets 403. After promotion, the same client and token get the list.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("api/user/list")).StatusCode);

            MakeModerator();
            Assert.Contains((await ReadAsync(await client.GetAsync("api/user/list"))).EnumerateArray(), u => u.GetProperty("username").GetString() == _email);
        }

        [Theory]
        [InlineData("api/user/profile/{0}")]
        [InlineData("api/user/user-info?guid={0}")]
        public async Task UserRoutesShowTheUser(string url)
        {
            var client = await SignInAsync();
            Guid userId;
            using (var scope = _factory.Services.CreateScope())
                userId = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Users.Single(u => u.Email == _email).Id;

            // string.Format fills the {0} in the route template with the id.
            var body = await ReadAsync(await client.GetAsync(string.Format(url, userId)));
            Assert.Equal(_email, body.GetProperty("username").GetString());
        }

        [Fact]
        public async Task UploadedAvatarIsServedAtTheReturnedPath()
        {
            var client = await SignInAsync();
            var form = new MultipartFormDataContent { { new ByteArrayContent(Image), "file", "me.png" } };

            var path = (await ReadAsync(await client.PostAsync("api/user/my-avatar", form))).GetProperty("path").GetString();
            // A second upload under a different name goes to a new location. The first path must
            // still serve the original bytes as image/png.
            await client.PostAsync("api/user/my-avatar", new MultipartFormDataContent { { new ByteArrayContent(Image), "file", "me.gif" } });

            var response = await client.GetAsync(path);
            Assert.Equal(Image, await response.Content.ReadAsByteArrayAsync());
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
        }
        #endregion
    }
}
