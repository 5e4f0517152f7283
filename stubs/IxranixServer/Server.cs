// Stand-in for the Ixranix authentication server that FastAuthSDK registers licences with and answers
// challenges to: the mobile API under /api/v1/mobile that IxranixClient calls, and admin calls under /stub
// to create users and requests. State is kept in memory; one RSA 2048 server key per run.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OtpNet;

namespace IxranixServer
{
    public class Server
    {
        const string Mobile = "/api/v1/mobile/";
        const string FastAuthType = "Fast:Auth:Mobile:Asymmetric";
        const string TOTPType = "TOTP:Mobile";
        const string Authentication = "AUTHENTICATION";
        const string Transaction = "TRANSACTION_SIGNATURE";
        const string Notification = "NOTIFICATION";
        const string FcmSenderId = "100000000001";
        const string Issuer = "Ixranix";
        static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(5);

        readonly RSA Key = RSA.Create(2048);
        readonly Dictionary<string, User> Users = new();
        readonly Dictionary<string, Licence> Licences = new();
        readonly List<Request> Requests = new();
        readonly object Gate = new();

        class User { public string Username, Password; public HashSet<string> Tokens = new(); public List<Licence> Licences = new(); }
        class Licence { public string Serial, Type, Challenge, HexKey, Csr, FcmToken, AccessToken; public bool Confirmed; public User User; public RSA PublicKey, TsPublicKey; }
        class Request { public int Id; public User User; public string Purpose, Title, Body, Challenge, State = "pending"; public List<string> Data, Serials = new(); public DateTime Created, Expires; }

        /// <summary>Starts a server on the given url (port 0 picks a free one; see app.Urls).</summary>
        public static WebApplication Start(string url)
        {
            var app = Build(new[] { "--urls", url });
            app.Start();
            return app;
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            new Server().Map(app);
            return app;
        }

        void Map(WebApplication app)
        {
            app.MapPost(Mobile + "registration/authenticate/", (JsonObject body) => Authenticate(body));
            app.MapPost(Mobile + "registration/devices/{type}/", (HttpContext ctx, string type) => RegistrationData(ctx, type));
            app.MapPost(Mobile + "registration/devices/{type}/{serial}/confirmation/", (HttpContext ctx, string type, string serial, JsonObject body) => Confirm(ctx, type, serial, body));
            app.MapGet(Mobile + "Fast:Auth/pendings/", (HttpContext ctx) => Pendings(ctx, false));
            app.MapGet(Mobile + "Fast:Auth:Mobile:Asymmetric/pendingauth/", (HttpContext ctx) => Pendings(ctx, true));
            app.MapPost(Mobile + "sign/", (JsonObject body) => Answer(body, Authentication, true));
            app.MapPost(Mobile + "denied/", (JsonObject body) => Answer(body, Authentication, false));
            app.MapPost(Mobile + "sign_transaction/", (JsonObject body) => Answer(body, Transaction, true));
            app.MapPost(Mobile + "deny_transaction/", (JsonObject body) => Answer(body, Transaction, false));
            app.MapPost(Mobile + "notifications/sign/", (JsonObject body) => Answer(body, Notification, true));
            app.MapPost(Mobile + "notifications/reject/", (JsonObject body) => Answer(body, Notification, false));
            app.MapGet(Mobile + "notifications/", (HttpContext ctx) => Notifications(ctx));
            app.MapPost(Mobile + "update_fcm_token/", (JsonObject body) => UpdateFcmToken(body));
            app.MapPost("/stub/users", (JsonObject body) => CreateUser(body));
            app.MapGet("/stub/users/{username}", (string username) => GetUser(username));
            app.MapPost("/stub/requests", (HttpContext ctx, JsonObject body) => CreateRequest(ctx, body));
            app.MapGet("/stub/requests", () => ListRequests());
        }

        #region mobile API
        IResult Authenticate(JsonObject body)
        {
            string username = Str(body, "username"), password = Str(body, "password"), transactionId = Guid.NewGuid().ToString();
            lock (Gate)
            {
                if (username == null || !Users.TryGetValue(username, out var user) || user.Password != password)
                {
                    return Reply(401, ("code", "ACCESS_DENIED"), ("reply-message", "Wrong username or password."), ("transaction-id", transactionId));
                }
                var token = Token();
                user.Tokens.Add(token);
                return Reply(200, ("username", username), ("access_token", token), ("transaction-id", transactionId));
            }
        }

        IResult RegistrationData(HttpContext ctx, string type)
        {
            lock (Gate)
            {
                var token = Bearer(ctx);
                var user = Users.Values.FirstOrDefault(u => token != null && u.Tokens.Contains(token));
                if (user == null)
                {
                    return Reply(401, ("detail", "Invalid token."));
                }
                var licence = user.Licences.FirstOrDefault(l => l.Type == type && !l.Confirmed);
                if (licence == null)
                {
                    return Reply(404, ("detail", "No licence left to register."));
                }
                if (type == TOTPType)
                {
                    licence.HexKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
                    return Reply(200, ("license_type", type), ("serial_number", licence.Serial), ("key", licence.HexKey), ("issuer", Issuer));
                }
                licence.Challenge = Token();
                return Reply(200, ("license_type", type), ("serial_number", licence.Serial), ("challenge", licence.Challenge),
                    ("public_key", Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo())), ("fcm_sender_id", FcmSenderId), ("instance_label", user.Username));
            }
        }

        IResult Confirm(HttpContext ctx, string type, string serial, JsonObject body)
        {
            lock (Gate)
            {
                var token = Bearer(ctx);
                var licence = Licences.GetValueOrDefault(serial);
                if (licence == null || licence.Type != type || licence.Confirmed || token == null || !licence.User.Tokens.Contains(token))
                {
                    return Reply(404, ("detail", "Licence not found."));
                }
                if (type == TOTPType)
                {
                    if (licence.HexKey == null || !new Totp(Convert.FromHexString(licence.HexKey)).VerifyTotp(Str(body, "otp_token") ?? "", out _, new VerificationWindow(1, 1)))
                    {
                        return Reply(400, ("code", "INVALID_OTP"));
                    }
                    licence.Confirmed = true;
                    return Reply(200, ("code", "OK"));
                }
                RSA publicKey = ImportKey(Str(body, "public_key")), tsPublicKey = ImportKey(Str(body, "ts_public_key"));
                if (licence.Challenge == null || licence.Challenge != Str(body, "challenge") || !Verify(publicKey, licence.Challenge, FromBase64(Str(body, "signature"))))
                {
                    return Reply(400, ("code", "CHALLENGE_NOT_FOUND_OR_SIGNED"));
                }
                if (tsPublicKey == null)
                {
                    return Reply(400, ("code", "INVALID_PUBLIC_KEY"));
                }
                licence.Challenge = null;
                licence.PublicKey = publicKey;
                licence.TsPublicKey = tsPublicKey;
                licence.Csr = Str(body, "csr");
                licence.FcmToken = Str(body, "fcm_token");
                licence.AccessToken = Token();
                licence.Confirmed = true;
                return Reply(200, ("access_token", licence.AccessToken), ("code", "OK"));
            }
        }

        IResult Pendings(HttpContext ctx, bool oldApi)
        {
            lock (Gate)
            {
                var licence = LicenceByToken(Bearer(ctx));
                if (licence == null)
                {
                    return Reply(401, ("detail", "Invalid token."));
                }
                var pendings = Open(licence.User).Where(r => r.Purpose != Notification).Select(r => D(("purpose", r.Purpose),
                    ("utc-timestamp", Stamp(r.Created)), ("utc-expiration-timestamp", Stamp(r.Expires)), ("challenge", r.Challenge),
                    ("notification-title", r.Title), ("notification-body", r.Body))).ToList();
                if (oldApi)
                {
                    return pendings.Count == 0 ? Reply(404, ("detail", "No pending authentication.")) : Results.Json(pendings[0]);
                }
                return Results.Json(pendings);
            }
        }

        IResult Answer(JsonObject body, string purpose, bool accept)
        {
            lock (Gate)
            {
                var challenge = Str(body, "challenge");
                var request = Requests.FirstOrDefault(r => r.Challenge == challenge && r.Purpose == purpose);
                if (request == null || request.State != "pending" || request.Expires <= DateTime.UtcNow)
                {
                    return SignatureError("CHALLENGE_NOT_FOUND_OR_SIGNED", "Challenge not found, expired or already signed.");
                }
                var signatures = (body["signatures"] as JsonArray)?.OfType<JsonObject>().ToList();
                if (signatures == null || signatures.Count == 0)
                {
                    return SignatureError("INVALID_SIGNATURE", "No signature given.");
                }
                var serials = new List<string>();
                foreach (var item in signatures)
                {
                    var serial = Str(item, "serial_number");
                    var licence = Licences.GetValueOrDefault(serial ?? "");
                    if (licence == null || !licence.Confirmed || licence.User != request.User)
                    {
                        return Reply(500, ("error-message", $"Licence {serial} is not a licence of the user the challenge was sent to."));
                    }
                    if (!Verifies(request, licence, item, accept))
                    {
                        return SignatureError("INVALID_SIGNATURE", $"The signature of licence {serial} does not verify.");
                    }
                    serials.Add(serial);
                }
                request.State = accept ? "accepted" : "denied";
                request.Serials = serials;
                return Reply(200, ("code", "OK"));
            }
        }

        // Signatures and checksums exactly as FastAuthSDK computes them for each kind of challenge
        static bool Verifies(Request request, Licence licence, JsonObject item, bool accept)
        {
            byte[] signature = FromHex(Str(item, "signature")), checksum = FromHex(Str(item, "checksum"));
            var all = string.Join("", request.Data);
            switch (request.Purpose)
            {
                case Authentication:
                    return Verify(licence.PublicKey, request.Challenge, FromBase64(Str(item, "signature")));
                case Transaction:
                    return Verify(licence.TsPublicKey, request.Data[0] != "" ? request.Data[0] : request.Data[1], signature)
                        && Verify(licence.TsPublicKey, all, checksum);
                default:
                    return (!accept || Verify(licence.PublicKey, request.Data[0] + request.Data[1], signature))
                        && Verify(licence.PublicKey, all, checksum);
            }
        }

        IResult Notifications(HttpContext ctx)
        {
            lock (Gate)
            {
                var licence = LicenceByToken(Bearer(ctx));
                if (licence == null)
                {
                    return Reply(401, ("detail", "Invalid token."));
                }
                int page = int.TryParse(ctx.Request.Query["page"], out var p) ? p : 1, size = int.TryParse(ctx.Request.Query["page_size"], out var s) ? s : 100;
                if (page < 1 || size < 1)
                {
                    return Reply(400, ("detail", "Invalid page."));
                }
                var all = Open(licence.User).Where(r => r.Purpose == Notification).ToList();
                string Link(int n) => n < 1 || (n - 1) * size >= all.Count ? null : $"{ctx.Request.Scheme}://{ctx.Request.Host}{Mobile}notifications/?page={n}&page_size={size}";
                var results = all.Skip((page - 1) * size).Take(size).Select(r => D(("id", r.Id), ("challenge", r.Challenge),
                    ("timestamp", Stamp(r.Created)), ("expiration", Stamp(r.Expires)), ("priority", 0), ("push_success", false))).ToList();
                return Reply(200, ("count", all.Count), ("next", Link(page + 1)), ("previous", Link(page - 1)), ("results", results));
            }
        }

        IResult UpdateFcmToken(JsonObject body)
        {
            lock (Gate)
            {
                var token = Str(body, "fcm_token");
                var signatures = (body["signatures"] as JsonArray)?.OfType<JsonObject>().ToList();
                if (string.IsNullOrEmpty(token) || signatures == null || signatures.Count == 0)
                {
                    return Reply(400, ("detail", "fcm_token and signatures are required."));
                }
                var licences = new List<Licence>();
                foreach (var item in signatures)
                {
                    var licence = Licences.GetValueOrDefault(Str(item, "serial_number") ?? "");
                    if (licence == null || !licence.Confirmed || licence.PublicKey == null)
                    {
                        return Reply(404, ("detail", "Licence not found."));
                    }
                    if (!Verify(licence.PublicKey, token, FromBase64(Str(item, "signature"))))
                    {
                        return SignatureError("INVALID_SIGNATURE", $"The signature of licence {licence.Serial} does not verify.");
                    }
                    licences.Add(licence);
                }
                licences.ForEach(l => l.FcmToken = token);
                return Reply(200, ("code", "OK"));
            }
        }
        #endregion

        #region admin calls
        IResult CreateUser(JsonObject body)
        {
            string username = Str(body, "username"), password = Str(body, "password");
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return Reply(400, ("detail", "username and password are required."));
            }
            lock (Gate)
            {
                if (Users.ContainsKey(username))
                {
                    return Reply(409, ("detail", "User exists."));
                }
                var user = Users[username] = new User { Username = username, Password = password };
                for (int i = 0; i < Int(body, "fast_auth"); i++) AddLicence(user, FastAuthType, "FA");
                for (int i = 0; i < Int(body, "totp"); i++) AddLicence(user, TOTPType, "TOTP");
            }
            return Reply(200, ("username", username),
                ("registration_link", $"https://app.example/reg/?session={Uri.EscapeDataString(username)}&code={Uri.EscapeDataString(password)}"));
        }

        void AddLicence(User user, string type, string prefix)
        {
            var licence = new Licence { Serial = $"{prefix}{Licences.Count + 1:D6}", Type = type, User = user };
            Licences[licence.Serial] = licence;
            user.Licences.Add(licence);
        }

        IResult GetUser(string username)
        {
            lock (Gate)
            {
                if (!Users.TryGetValue(username, out var user))
                {
                    return Reply(404, ("detail", "Unknown user."));
                }
                return Reply(200, ("username", username), ("licences", user.Licences.Select(l => D(("serial_number", l.Serial), ("license_type", l.Type),
                    ("state", l.Confirmed ? "confirmed" : "unconfirmed"), ("fcm_token", l.FcmToken))).ToList()));
            }
        }

        IResult CreateRequest(HttpContext ctx, JsonObject body)
        {
            string purpose = Str(body, "purpose") ?? Authentication, title = Str(body, "title") ?? "", text = Str(body, "body") ?? "";
            var registrationUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/";
            lock (Gate)
            {
                if (!Users.TryGetValue(Str(body, "username") ?? "", out var user))
                {
                    return Reply(404, ("detail", "Unknown user."));
                }
                var now = DateTime.UtcNow;
                var id = Requests.Count + 1;
                List<string> data = purpose switch
                {
                    Authentication => new() { Token(), registrationUrl },
                    Transaction => new() { text, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(), id.ToString(), Stamp(now), registrationUrl },
                    Notification => new() { title, text, id.ToString(), Stamp(now), registrationUrl },
                    _ => null
                };
                if (data == null)
                {
                    return Reply(400, ("detail", $"purpose is one of {Authentication}, {Transaction}, {Notification}."));
                }
                var signature = Key.SignData(Encoding.UTF8.GetBytes(string.Join("", data)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var challenge = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { data, signature = Convert.ToBase64String(signature) })));
                Requests.Add(new Request { Id = id, User = user, Purpose = purpose, Title = title, Body = text, Challenge = challenge, Data = data, Created = now, Expires = now + RequestLifetime });
                return Reply(200, ("id", id), ("challenge", challenge));
            }
        }

        IResult ListRequests()
        {
            lock (Gate)
            {
                return Results.Json(Requests.Select(r => D(("id", r.Id), ("username", r.User.Username), ("purpose", r.Purpose), ("title", r.Title), ("body", r.Body),
                    ("state", r.State == "pending" && r.Expires <= DateTime.UtcNow ? "expired" : r.State), ("serials", r.Serials),
                    ("utc-timestamp", Stamp(r.Created)), ("utc-expiration-timestamp", Stamp(r.Expires)))).ToList());
            }
        }
        #endregion

        #region helpers
        IEnumerable<Request> Open(User user) => Requests.Where(r => r.User == user && r.State == "pending" && r.Expires > DateTime.UtcNow);

        Licence LicenceByToken(string token) => token == null ? null : Licences.Values.FirstOrDefault(l => l.Confirmed && l.AccessToken == token);

        static string Bearer(HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization;
            return header != null && header.StartsWith("Bearer ") ? header.Substring(7).Trim() : null;
        }

        static IResult SignatureError(string code, string message) => Reply(401, ("error-code", code), ("error-message", message));

        static IResult Reply(int status, params (string, object)[] pairs) => Results.Json(D(pairs), statusCode: status);

        static Dictionary<string, object> D(params (string Key, object Value)[] pairs) => pairs.ToDictionary(p => p.Key, p => p.Value);

        static string Str(JsonObject body, string key) => body?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        static int Int(JsonObject body, string key) => body?[key] is JsonValue value && value.TryGetValue<int>(out var number) ? number : 1;

        static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

        static string Stamp(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        static byte[] FromBase64(string text)
        {
            try { return text == null ? null : Convert.FromBase64String(text); } catch (FormatException) { return null; }
        }

        static byte[] FromHex(string text)
        {
            try { return text == null ? null : Convert.FromHexString(text); } catch (FormatException) { return null; }
        }

        static RSA ImportKey(string base64Der)
        {
            var der = FromBase64(base64Der);
            if (der == null) return null;
            try
            {
                var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(der, out _);
                return rsa;
            }
            catch (CryptographicException) { return null; }
        }

        static bool Verify(RSA key, string data, byte[] signature)
        {
            try
            {
                return key != null && signature != null && key.VerifyData(Encoding.UTF8.GetBytes(data), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException) { return false; }
        }
        #endregion
    }
}
