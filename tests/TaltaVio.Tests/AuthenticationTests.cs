/*
 * Runs sign-in scenarios against a GestaAuthServer on one loopback port chosen once for the whole
 * test run. A module initializer publishes the matching URL in TALTAVIO_AUTH_URL when the test
 * assembly loads, so every view model the tests build signs in there. Each test writes its own
 * accounts.json under the TestHost root, and rewriting that file with the active flag off is how
 * revocation is produced between two revalidations.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using GestaAuth;

namespace TaltaVio.Tests;

/// <summary>
/// Sign-in through MainViewModel and GestaAuthenticationService against the GestaAuth stand-in,
/// which each test starts on the port TALTAVIO_AUTH_URL names.
/// </summary>
public class AuthenticationTests
{
    /// <summary>
    /// Evaluated when the type is first used, which the module initializer triggers, so the URL and
    /// every server in this class share the same number.
    /// </summary>
    private static readonly int Port = FreePort();

    [ModuleInitializer]
    internal static void PointSignInAtTheStandIn() => Environment.SetEnvironmentVariable("TALTAVIO_AUTH_URL", $"http://127.0.0.1:{Port}/auth");

    private static int FreePort()
    {
        // Port 0 lets the operating system pick any free loopback port; the probe is stopped when
        // it leaves scope, freeing the number for the server to bind.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Overwrites the single-account file with the active flag taken from the argument and returns
    /// its path, so a later call in the same test replaces the account the running server reads.
    /// </summary>
    private static string WriteAccount(TestHost host, bool active)
    {
        var path = Path.Combine(host.Root, "accounts.json");
        File.WriteAllText(path, $$"""[{"email":"gestor@academia.exemplo","password":"segredo-123","managerId":"m1","managerName":"Ana","academyId":"a1","academyName":"Academia Centro","active":{{(active ? "true" : "false")}}}]""");
        return path;
    }

    [AvaloniaFact]
    public async Task SignInRevalidatesAndEndsWhenTheAccessIsRevoked()
    {
        using var host = new TestHost();
        using var server = new GestaAuthServer(Port, WriteAccount(host, active: true));
        server.Start();
        var viewModel = await host.CreateViewModelAsync();
        var changes = new List<bool>();
        viewModel.AuthenticationChanged += changes.Add;

        // A wrong password first: the session must stay signed out with the invalid-credentials
        // text, and AuthenticationChanged must not fire, since the final list holds only true and
        // false.
        viewModel.LoginEmail = "gestor@academia.exemplo";
        viewModel.LoginPassword = "errada";
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.False(viewModel.IsAuthenticated);
        Assert.Equal("E-mail ou senha inválidos.", viewModel.LoginStatus);

        viewModel.LoginPassword = "segredo-123";
        await viewModel.LoginCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsAuthenticated);
        // A good sign-in fills the manager and academy names and clears the password field.
        Assert.Equal(("Ana", "Academia Centro", string.Empty), (viewModel.AuthenticatedManagerName, viewModel.AuthenticatedAcademyName, viewModel.LoginPassword));
        await viewModel.RevalidateAuthenticationAsync();
        Assert.Equal("● Agendador ativo · online", viewModel.AuthenticationModeText);

        // With the account now inactive, the next revalidation signs the session out, shows the
        // deactivation message and adds false to the change list.
        WriteAccount(host, active: false);
        await viewModel.RevalidateAuthenticationAsync();
        Assert.False(viewModel.IsAuthenticated);
        Assert.Equal("O acesso deste gestor foi desativado.", viewModel.LoginStatus);
        Assert.Equal([true, false], changes);
    }

    [AvaloniaFact]
    public async Task UnreachableServerKeepsTheSessionOfflineUntilSignOut()
    {
        using var host = new TestHost();
        var viewModel = await host.CreateViewModelAsync();
        // The using block disposes the server right after sign-in, so the later revalidation finds
        // nothing listening.
        using (var server = new GestaAuthServer(Port, WriteAccount(host, active: true)))
        {
            server.Start();
            viewModel.LoginEmail = "gestor@academia.exemplo";
            viewModel.LoginPassword = "segredo-123";
            await viewModel.LoginCommand.ExecuteAsync(null);
        }

        // An unreachable server keeps the session signed in but flagged offline, with a status
        // that begins with the offline notice.
        await viewModel.RevalidateAuthenticationAsync();
        Assert.True(viewModel.IsAuthenticated);
        Assert.True(viewModel.IsOperatingOffline);
        Assert.StartsWith("Modo offline: Sem conexão com o GESTAOFIT360.", viewModel.LoginStatus);

        // After sign-out, revalidating does not bring the session back.
        await viewModel.LogoutCommand.ExecuteAsync(null);
        Assert.False(viewModel.IsAuthenticated);
        await viewModel.RevalidateAuthenticationAsync();
        Assert.False(viewModel.IsAuthenticated);
    }
}
