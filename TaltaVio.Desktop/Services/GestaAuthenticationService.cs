/*
 * Signs a manager in against a remote auth endpoint, keeps the resulting session encrypted through
 * ProtectedSessionStore, and rechecks it later. Every call is a JSON POST to one URL whose
 * "action" field picks login, verify or logout, with a per-install device id and the app version
 * as headers. ReadPayloadAsync turns each reply into a message, an error code and, on success, a
 * session that replaces the stored one. ValidateAsync falls back to an Offline result that still
 * carries the stored session, and clears that session only on an explicit revocation code.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using TaltaVio.Infrastructure;

namespace TaltaVio.Desktop.Services;

public interface IGestaAuthenticationService
{
    /// <summary>
    /// Reads the protected store on every access, so a file that fails to decrypt is deleted as a
    /// side effect.
    /// </summary>
    bool HasStoredSession { get; }
    Task<AuthenticationCheck> LoginAsync(string email, string password, CancellationToken cancellationToken = default);
    Task<AuthenticationCheck> ValidateAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
}

public sealed record GestaSession(
    string Token,
    string ManagerId,
    string ManagerName,
    string ManagerEmail,
    string AcademyId,
    string AcademyName,
    DateTimeOffset ExpiresAt);

public enum AuthenticationCheckState { Valid, Invalid, Offline }

/// <summary>
/// Session is null for Invalid results, the stored session for Offline ones and the fresh one for
/// Valid ones.
/// </summary>
public sealed record AuthenticationCheck(
    AuthenticationCheckState State,
    string Message,
    GestaSession? Session = null);

public sealed class GestaAuthenticationService : IGestaAuthenticationService, IDisposable
{
    // TALTAVIO_AUTH_URL points the sign-in at another server, such as a local stand-in.
    private static readonly Uri Endpoint = new(Environment.GetEnvironmentVariable("TALTAVIO_AUTH_URL") is { Length: > 0 } url ? url : "https://taltavio-auth.example/auth");
    private readonly ProtectedSessionStore _store;
    private readonly HttpClient _http;
    /// <summary>
    /// Read from or written to device.id in the data directory, so the same install reports the
    /// same id across runs.
    /// </summary>
    private readonly string _deviceId;
    private readonly string _version;

    public GestaAuthenticationService(AppPaths paths)
        : this(paths, new HttpClientHandler())
    {
    }

    public GestaAuthenticationService(AppPaths paths, HttpMessageHandler handler)
    {
        _store = new ProtectedSessionStore(paths);
        // The client owns the handler; a request running past 15 seconds throws
        // TaskCanceledException, which ValidateAsync reports as offline.
        _http = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(15) };
        _deviceId = LoadOrCreateDeviceId(paths);
        _version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public bool HasStoredSession => _store.Load() is not null;

    public async Task<AuthenticationCheck> LoginAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = CreateRequest(new
        {
            action = "login",
            email,
            password
        });

        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken);
        (string message, string code, GestaSession? session) = await ReadPayloadAsync(response, cancellationToken);
        // Returns Invalid and leaves any stored session untouched; network and JSON errors are not
        // caught here and reach the caller.
        if (!response.IsSuccessStatusCode || session is null)
        {
            return new AuthenticationCheck(AuthenticationCheckState.Invalid, message, null);
        }

        _store.Save(session);
        return new AuthenticationCheck(AuthenticationCheckState.Valid, "Acesso ativo.", session);
    }

    public async Task<AuthenticationCheck> ValidateAsync(CancellationToken cancellationToken = default)
    {
        GestaSession? stored = _store.Load();
        if (stored is null)
        {
            return new AuthenticationCheck(
                AuthenticationCheckState.Invalid,
                "Entre com o acesso de gestor do GESTAOFIT360.");
        }

        try
        {
            using HttpRequestMessage request = CreateRequest(new { action = "verify" }, stored.Token);
            using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken);
            (string message, string code, GestaSession? session) = await ReadPayloadAsync(response, cancellationToken, stored.Token);

            if (!response.IsSuccessStatusCode)
            {
                // Only the three codes in IsExplicitRevocation end the local session; any other
                // error status, such as a server fault, keeps the stored session usable offline.
                if (IsExplicitRevocation(code))
                {
                    _store.Clear();
                    return new AuthenticationCheck(
                        AuthenticationCheckState.Invalid,
                        message.Length > 0 ? message : "O acesso do gestor foi desativado.");
                }

                return Offline(stored, message);
            }

            // A success status whose body lacks a token, user, academy or parseable expiry is
            // treated as a temporary problem rather than a revocation.
            if (session is null)
            {
                return Offline(stored, "Não foi possível validar os dados da sessão agora.");
            }

            // The verify reply may refresh the session, for example with a later expiry, so it
            // overwrites the stored copy.
            _store.Save(session);
            return new AuthenticationCheck(AuthenticationCheckState.Valid, "Acesso ativo.", session);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Transport failures, timeouts and a reply body that is not JSON all count as offline.
            return Offline(stored, "Sem conexão com o GESTAOFIT360.");
        }
    }

    private static bool IsExplicitRevocation(string code)
    {
        return code is "access_revoked" or "session_revoked" or "session_invalid";
    }

    /// <summary>
    /// Example: a blank detail yields "Modo offline: Servidor temporariamente indisponível. As
    /// programações continuam ativas.", and the stored session is passed through unchanged.
    /// </summary>
    private static AuthenticationCheck Offline(GestaSession stored, string detail)
    {
        string cleanDetail = string.IsNullOrWhiteSpace(detail)
            ? "Servidor temporariamente indisponível."
            : detail;

        return new AuthenticationCheck(
            AuthenticationCheckState.Offline,
            $"Modo offline: {cleanDetail} As programações continuam ativas.",
            stored);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        GestaSession? stored = _store.Load();
        // The token is read before clearing so it can still be sent in the logout request.
        _store.Clear();
        if (stored is null)
        {
            return;
        }

        try
        {
            using HttpRequestMessage request = CreateRequest(new { action = "logout" }, stored.Token);
            using HttpResponseMessage _ = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException)
        {
            // The local session is already removed; logout remains successful on this device.
        }
    }

    /// <summary>
    /// The bearer header is added only for a non-empty token, so the login request goes without
    /// one.
    /// </summary>
    private HttpRequestMessage CreateRequest(object body, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.Add("X-TaltaVio-Device", _deviceId);
        request.Headers.Add("X-TaltaVio-Version", _version);
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    /// <summary>
    /// The body is parsed as JSON whatever the status, so an error reply must still be JSON;
    /// "error" and "code" default to a generic message and an empty string.
    /// </summary>
    private static async Task<(string Message, string Code, GestaSession? Session)> ReadPayloadAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken,
        string? existingToken = null)
    {
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        JsonElement root = document.RootElement;
        string message = root.TryGetProperty("error", out JsonElement errorElement)
            ? errorElement.GetString() ?? "Não foi possível validar o acesso."
            : "Não foi possível validar o acesso.";
        string code = root.TryGetProperty("code", out JsonElement codeElement)
            ? codeElement.GetString() ?? string.Empty
            : string.Empty;

        if (!response.IsSuccessStatusCode)
        {
            return (message, code, null);
        }

        // A reply without "token" reuses the token the caller already holds, which lets verify
        // replies omit it; login passes none, so a tokenless login reply fails.
        string? token = root.TryGetProperty("token", out JsonElement tokenElement)
            ? tokenElement.GetString()
            : existingToken;
        if (string.IsNullOrEmpty(token) ||
            !root.TryGetProperty("user", out JsonElement user) ||
            !root.TryGetProperty("academy", out JsonElement academy) ||
            !root.TryGetProperty("expiresAt", out JsonElement expiresAt) ||
            !DateTimeOffset.TryParse(expiresAt.GetString(), out DateTimeOffset expiration))
        {
            // Any missing piece, or an expiry string DateTimeOffset cannot parse, yields no
            // session and an empty code, which callers never treat as a revocation.
            return ("Sessão inválida.", string.Empty, null);
        }

        var session = new GestaSession(
            token,
            user.GetProperty("id").GetString() ?? string.Empty,
            user.GetProperty("name").GetString() ?? "Gestor",
            user.GetProperty("email").GetString() ?? string.Empty,
            academy.GetProperty("id").GetString() ?? string.Empty,
            academy.GetProperty("name").GetString() ?? "Academia",
            expiration);

        return (string.Empty, string.Empty, session);
    }

    /// <summary>
    /// Only a file whose trimmed contents parse as a GUID is reused; otherwise a new 36-character
    /// "D" format GUID is written.
    /// </summary>
    private static string LoadOrCreateDeviceId(AppPaths paths)
    {
        paths.EnsureCreated();
        string path = Path.Combine(paths.DataDirectory, "device.id");
        try
        {
            if (File.Exists(path))
            {
                string value = File.ReadAllText(path).Trim();
                if (Guid.TryParse(value, out _))
                {
                    return value;
                }
            }

            string created = Guid.NewGuid().ToString("D");
            File.WriteAllText(path, created);
            return created;
        }
        catch
        {
            // If the file cannot be read or written, a fresh id is returned without being saved,
            // so it changes on each start.
            return Guid.NewGuid().ToString("D");
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
