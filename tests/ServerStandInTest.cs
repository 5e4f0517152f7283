/*
 * Base for xUnit tests that run the server in process: InitializeAsync points ESSENTIALS_DATA at a
 * fresh temp folder, starts the server on loopback and aims the shared admin client at its first
 * bound URL, while DisposeAsync stops it and deletes the folder. Admin sends a GET without a body
 * and a JSON POST with one; NewRequest creates a request through it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A test against the server stand-in, started in process on a free loopback port, with a
    /// device storage folder of its own.
    /// </summary>
    public abstract class ServerStandInTest : IAsyncLifetime
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "essentials-" + Guid.NewGuid());
        protected readonly HttpClient admin = new HttpClient();
        protected WebApplication server;
        protected string url;

        public virtual Task InitializeAsync()
        {
            // Set before Start; the variable is process-wide, so tests running in parallel in one
            // process see whichever folder was set last.
            Environment.SetEnvironmentVariable("ESSENTIALS_DATA", folder);
            // Port 0 lets the OS pick a free port, so the real address is read back from Urls.
            server = IxranixServer.Server.Start("http://127.0.0.1:0");
            url = server.Urls.First();
            admin.BaseAddress = new Uri(url);
            return Task.CompletedTask;
        }

        public virtual async Task DisposeAsync()
        {
            await server.DisposeAsync();
            // The Exists check stops Delete from throwing when no folder was made.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        protected async Task<JsonElement> Admin(string path, object body = null, HttpClient client = null)
        {
            client ??= admin;
            var response = body == null ? await client.GetAsync(path) : await client.PostAsJsonAsync(path, body);
            // A non-success status throws HttpRequestException before the body is parsed.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        protected async Task<(int Id, string Challenge)> NewRequest(string username, string purpose, string title = "Title", string body = "Body")
        {
            var reply = await Admin("/stub/requests", new { username, purpose, title, body });
            // GetProperty throws KeyNotFoundException if the reply lacks id or challenge.
            return (reply.GetProperty("id").GetInt32(), reply.GetProperty("challenge").GetString());
        }
    }
}
