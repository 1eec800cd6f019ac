// Stands in for the GESTAOFIT360 sign-in server, which this machine cannot reach: one POST endpoint
// whose JSON "action" is login, verify or logout, answering as GestaAuthenticationService reads.
// Accounts come from a JSON file read on each request; tokens live in memory until logout.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace GestaAuth;

public sealed class GestaAuthServer(int port, string accountsPath) : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new() { Prefixes = { $"http://127.0.0.1:{port}/" } };
    private readonly ConcurrentDictionary<string, string> _tokens = new();

    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5077;
        var accounts = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "accounts.json");
        using var server = new GestaAuthServer(port, accounts);
        server.Start();
        Console.WriteLine($"GestaAuth: http://127.0.0.1:{port}/auth, contas em {accounts}");
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var (status, body) = context.Request.HttpMethod == "POST"
            ? Answer(await JsonSerializer.DeserializeAsync<Request>(context.Request.InputStream, Json), context.Request.Headers["Authorization"])
            : (405, Error("Use POST.", "method_not_allowed"));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(context.Response.OutputStream, body, Json);
        context.Response.Close();
    }

    private (int Status, object Body) Answer(Request? request, string? authorization)
    {
        var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(accountsPath), Json) ?? [];
        var token = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization["Bearer ".Length..] : null;
        switch (request?.Action)
        {
            case "login":
                var account = accounts.FirstOrDefault(x => string.Equals(x.Email, request.Email, StringComparison.OrdinalIgnoreCase));
                if (account is null || account.Password != request.Password) return (401, Error("E-mail ou senha inválidos.", "invalid_credentials"));
                if (!account.Active) return (403, Error("O acesso deste gestor foi desativado.", "access_revoked"));
                var issued = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                _tokens[issued] = account.Email;
                return (200, Session(issued, account));
            case "verify":
                if (token is null || !_tokens.TryGetValue(token, out var email)) return (401, Error("Sessão inválida. Entre novamente.", "session_invalid"));
                var owner = accounts.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
                if (owner is null || !owner.Active)
                {
                    _tokens.TryRemove(token, out _);
                    return (403, Error("O acesso deste gestor foi desativado.", "access_revoked"));
                }
                return (200, Session(token, owner));
            case "logout":
                if (token is not null) _tokens.TryRemove(token, out _);
                return (200, new { });
            default:
                return (400, Error("Ação desconhecida.", "bad_request"));
        }
    }

    private static object Session(string token, Account account) => new
    {
        token,
        user = new { id = account.ManagerId, name = account.ManagerName, email = account.Email },
        academy = new { id = account.AcademyId, name = account.AcademyName },
        expiresAt = DateTimeOffset.UtcNow.AddHours(12).ToString("O"),
    };

    private static object Error(string message, string code) => new { error = message, code };

    public void Dispose() => _listener.Close();

    private sealed record Request(string? Action, string? Email, string? Password);

    private sealed record Account(string Email, string Password, string ManagerId, string ManagerName, string AcademyId, string AcademyName, bool Active);
}
