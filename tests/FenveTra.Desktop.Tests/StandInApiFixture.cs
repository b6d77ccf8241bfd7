// Test fixture: builds the stand-in FenveTra API (stubs/FenveTra.Api, not the product's server),
// starts it on a free loopback port, waits for its health route and stops it after the collection.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

/// <summary>
/// xUnit shares one StandInApiFixture across every test class tagged with this collection name.
/// These classes all talk to the same server process and seeded data, and xUnit runs them one after
/// another.
/// </summary>
[CollectionDefinition(Name)]
public sealed class StandInApiCollection : ICollectionFixture<StandInApiFixture>
{
    public const string Name = "Stand-in API";
}

public sealed class StandInApiFixture : IDisposable
{
    /// <summary>
    /// This is the running API process, started in the constructor and killed in Dispose.
    /// </summary>
    private readonly Process _server;
    /// <summary>
    /// It gathers stdout and stderr from both the build and the server. The data handlers fire on
    /// pool threads, so every access locks on this builder.
    /// </summary>
    private readonly StringBuilder _output = new();

    /// <summary>
    /// This is the loopback base address ending in the port, with no trailing slash; callers append
    /// "/health" or "/" themselves.
    /// </summary>
    public string BaseUrl { get; }

    public StandInApiFixture()
    {
        var project = Path.Combine(FindRepositoryRoot(), "stubs", "FenveTra.Api");
        // The fixture uses the host path given to child processes when that variable is set and
        // the file exists, so the build runs on the same SDK as the test run; otherwise it relies
        // on dotnet from PATH.
        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { } host && File.Exists(host) ? host : "dotnet";

        using (var build = Start(dotnet, $"build \"{project}\" -c Debug --nologo -v q", project))
        {
            // The build gets five minutes. The || short-circuits, so ExitCode is read only after
            // the process has exited, and a failure here fails every test in the collection.
            if (!build.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds) || build.ExitCode != 0)
                throw new InvalidOperationException("The stand-in API did not build:\n" + Output());
            // The timed wait can return before the redirected output events have drained; the
            // parameterless overload waits for them as well.
            build.WaitForExit();
        }

        // FreePort releases its listener before the server binds the port.
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        // This path must match the Debug configuration of the build above and the net10.0 target
        // of the stub project.
        var dll = Path.Combine(project, "bin", "Debug", "net10.0", "FenveTra.Api.dll");
        // The built dll is run directly with --urls, so the server listens only on the chosen
        // loopback address.
        _server = Start(dotnet, $"\"{dll}\" --urls {BaseUrl}", Path.GetDirectoryName(dll)!);
        // The constructor blocks until /health answers with success, for up to one minute.
        WaitForHealth(TimeSpan.FromSeconds(60));
    }

    public const string SuperAdminEmail = "superadmin@fenvetra.test";
    public const string SuperAdminPassword = "Polaris-Sentinelle-2031";

    /// <summary>
    /// Each call signs in with a fresh HttpClient and a random device id, so each client gets its
    /// own session. A false login fails the assertion, while exceptions from LoginAsync, such as
    /// the suspended-account refusal, pass through to the caller.
    /// </summary>
    public async Task<ApiClient> SignInAsync(string email, string password)
    {
        var client = new ApiClient(new HttpClient());
        Assert.True(await client.LoginAsync(BaseUrl, email, password, Guid.NewGuid()));
        return client;
    }

    /// <summary>
    /// Signs in an account that the seed leaves behind the expired licence and unpaid billing: the
    /// SuperAdmin renews the licence, the account sends a payment proof for its open notice, and the
    /// SuperAdmin approves it, as the Licence, Facturation and Paiements à valider pages do.
    /// </summary>
    public async Task<ApiClient> SignInPaidAsync(string email, string password)
    {
        var admin = await SignInAsync(SuperAdminEmail, SuperAdminPassword);
        var license = await admin.GetAsync<LicenseStatusDto>("api/admin/license");
        // The licence is renewed only when it has expired, for one year from now, keeping plan and
        // limits, so repeated calls on the shared server leave it unchanged.
        if (license!.IsExpired)
            await admin.PutJsonAsync<UpdateLicenseRequest, LicenseStatusDto>("api/admin/license", new UpdateLicenseRequest(
                license.License.Plan, license.License.MaxUsers, license.License.MaxDevices, DateTimeOffset.UtcNow.AddYears(1)));

        // The account signs in only after the renewal, because an expired licence refuses sign-in
        // to anyone but the SuperAdmin.
        var user = await SignInAsync(email, password);
        var billing = await user.GetAsync<BillingOverviewDto>("api/billing");
        // A null Account compares unequal to true, so accounts without billing data are skipped
        // along with disabled or already active ones.
        if (billing!.Account?.Enabled == true && billing.Account.Status != "active")
        {
            // An issued or rejected invoice is reused; a new one is requested only when none
            // exists.
            var open = billing.Invoices.FirstOrDefault(i => i.Status is "issued" or "rejected")
                ?? await user.PostAsync<BillingInvoiceDto>("api/billing/invoices");
            // A unique temp file name keeps repeated runs from sharing a proof; the content is
            // only a minimal PDF header and end marker.
            var proof = Path.Combine(Path.GetTempPath(), $"preuve-{Guid.NewGuid():N}.pdf");
            File.WriteAllText(proof, "%PDF-1.4\n%%EOF\n");
            // The upload goes through the account's own session, and the approval below goes
            // through the SuperAdmin's.
            await user.UploadBillingProofAsync(open!.Id, proof);
            await admin.PostJsonAsync<SubmitBillingDecisionRequest, BillingInvoiceDto>(
                $"api/admin/billing/invoices/{open.Id:D}/decision", new SubmitBillingDecisionRequest(true, null));
        }
        return user;
    }

    public void Dispose()
    {
        try
        {
            if (!_server.HasExited)
            {
                _server.Kill();
                // The wait is capped at five seconds so a stuck shutdown cannot hang the run;
                // finally releases the handle even if Kill throws.
                _server.WaitForExit(5000);
            }
        }
        finally
        {
            _server.Dispose();
        }
    }

    /// <summary>
    /// The method polls every 250 ms with a five-second request timeout. Connection refusals and
    /// timeouts during start-up are swallowed, but a process that has exited fails at once with its
    /// output.
    /// </summary>
    private void WaitForHealth(TimeSpan limit)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < limit)
        {
            if (_server.HasExited)
                throw new InvalidOperationException("The stand-in API exited at start:\n" + Output());
            try
            {
                // Blocking on the async call is needed because the method runs from the
                // constructor, which cannot await.
                using var response = http.GetAsync(BaseUrl + "/health").GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            Thread.Sleep(250);
        }
        // The constructor is about to throw, so no caller will get an instance to dispose; the
        // server process is killed here instead of being left running.
        Dispose();
        throw new TimeoutException("The stand-in API did not answer on /health:\n" + Output());
    }

    private Process Start(string fileName, string arguments, string workingDirectory)
    {
        var info = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The test host may inherit MSBuild settings from `dotnet test`; the child build makes its own.
        foreach (var key in info.EnvironmentVariables.Keys.Cast<string>().ToList())
            if (key.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase))
                info.EnvironmentVariables.Remove(key);

        var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);
        process.Start();
        // Asynchronous reading must begin after Start; if the pipes were never read, a full buffer
        // could block the child process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private void Append(string? line)
    {
        // A null line marks the end of that stream.
        if (line is null) return;
        lock (_output) _output.AppendLine(line);
    }

    private string Output()
    {
        lock (_output) return _output.ToString();
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port, which is then read back from the
        // bound endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    private static string FindRepositoryRoot()
    {
        // The loop walks up from the test output folder to the first ancestor holding the stub
        // project; reaching the filesystem root without finding it throws.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "FenveTra.Api")))
                return dir.FullName;
        throw new DirectoryNotFoundException("No folder holding stubs/FenveTra.Api above " + AppDomain.CurrentDomain.BaseDirectory);
    }
}
