// Stands in for Google sign-in (Google.Apis.Auth's installed-app OAuth broker and Google.Apis.Core's FileDataStore),
// which needs Google's servers and a browser: the members YouTubeUpload.cs calls. Signing in issues a token on this
// machine and keeps it in the data store; a stored token is used again, as the real broker does.
using System.Security.Cryptography;
using System.Text.Json;
using Google.Apis.Util.Store;

namespace Google.Apis.Auth.OAuth2
{
    public sealed class ClientSecrets
    {
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
    }

    /// <summary>What the data store keeps for a signed-in user.</summary>
    public sealed class TokenResponse
    {
        public string AccessToken { get; set; } = "";
        public string Scope { get; set; } = "";
        public DateTime IssuedUtc { get; set; }
    }

    public sealed class UserCredential
    {
        public UserCredential(TokenResponse token) => Token = token;
        public TokenResponse Token { get; }
    }

    public static class GoogleWebAuthorizationBroker
    {
        public static async Task<UserCredential> AuthorizeAsync(ClientSecrets clientSecrets, IEnumerable<string> scopes,
            string user, CancellationToken taskCancellationToken, IDataStore dataStore)
        {
            if (string.IsNullOrWhiteSpace(clientSecrets.ClientId) || string.IsNullOrWhiteSpace(clientSecrets.ClientSecret))
                throw new ArgumentException("Client id and secret are required.", nameof(clientSecrets));
            taskCancellationToken.ThrowIfCancellationRequested();
            var token = await dataStore.GetAsync<TokenResponse>(user).ConfigureAwait(false);
            if (token is null || token.AccessToken.Length == 0)
            {
                token = new TokenResponse
                {
                    AccessToken = NewSecret(),
                    Scope = string.Join(" ", scopes), IssuedUtc = DateTime.UtcNow,
                };
                await dataStore.StoreAsync(user, token).ConfigureAwait(false);
            }
            return new UserCredential(token);
        }

        static string NewSecret()
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
    }
}

namespace Google.Apis.Util.Store
{
    public interface IDataStore
    {
        Task StoreAsync<T>(string key, T value);
        Task<T?> GetAsync<T>(string key);
    }

    /// <summary>Keeps each value as a JSON file named for its type and key in one folder.</summary>
    public sealed class FileDataStore : IDataStore
    {
        public FileDataStore(string folder, bool fullPath = false)
        {
            _folder = fullPath ? folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
            Directory.CreateDirectory(_folder);
        }

        readonly string _folder;

        string FileFor<T>(string key) => Path.Combine(_folder, typeof(T).FullName + "-" + key);

        public Task StoreAsync<T>(string key, T value)
        {
            File.WriteAllText(FileFor<T>(key), JsonSerializer.Serialize(value));
            return Task.CompletedTask;
        }

        public Task<T?> GetAsync<T>(string key)
        {
            var path = FileFor<T>(key);
            return Task.FromResult(File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default);
        }
    }
}
