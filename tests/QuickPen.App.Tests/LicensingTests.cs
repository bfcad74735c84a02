/*
 * Exercises licensing from start-up to revalidation. Real use cases run against a
 * LocalLicenseStore in a per-test temp folder and a shared LicenseStateProvider. Gumroad traffic
 * goes either to a loopback HTTP server, which checks status-code mapping and request bodies, or
 * to a scripted client that counts calls. Every refusal path asserts that the effective plan stays
 * Free and the stored key stays empty. Other tests check the free-plan tool gate and that the
 * stored record is unreadable on disk.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using QuickPen.App.Abstractions.Licensing;
using QuickPen.App.Application.Licensing;
using QuickPen.App.Domain;
using QuickPen.App.Domain.Licensing;
using QuickPen.App.Infrastructure.Licensing;
using QuickPen.App.Tests.Support;

namespace QuickPen.App.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// A fixed instant, so expiry and next-validation comparisons give the same answer on every
    /// run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A GUID in the folder name keeps parallel test instances from sharing a license file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"quickpen-licence-{Guid.NewGuid():N}");
    private readonly LocalLicenseStore _store;
    /// <summary>
    /// The provider gets a debug-pro launch switch, so the tests also show that a real-license
    /// state takes precedence over it.
    /// </summary>
    private readonly LicenseStateProvider _provider = new(new PlanCapabilitiesFactory(), new DebugLaunchOverrideProvider(["--debug-pro"]));

    public LicensingTests()
    {
        Directory.CreateDirectory(_folder);
        _store = new LocalLicenseStore(new ReversingBlobStore(), Path.Combine(_folder, "license.dat"));
    }

    /// <summary>
    /// Deletes the whole temp folder, including the license file the store wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Stands in for DPAPI, which is Windows-only: reverses the bytes.
    /// </summary>
    private sealed class ReversingBlobStore : IProtectedBlobStore
    {
        /// <summary>
        /// Reversal is its own inverse, so Unprotect(Protect(x)) returns x while the plain text no
        /// longer appears in order on disk.
        /// </summary>
        public byte[] Protect(byte[] plainBytes) => plainBytes.Reverse().ToArray();
        public byte[] Unprotect(byte[] protectedBytes) => protectedBytes.Reverse().ToArray();
    }

    /// <summary>
    /// Returns the same result for any key and counts calls, so a test can prove no request was
    /// made when revalidation was not due.
    /// </summary>
    private sealed class CountingGumroadClient(GumroadVerifyResult result) : IGumroadLicenseClient
    {
        public int Calls { get; private set; }

        public Task<GumroadVerifyResult> VerifyAsync(string licenseKey, bool incrementUsesCount = false, CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Only the public half of a freshly made key pair is kept, so no license key can carry a
    /// signature this verifier accepts.
    /// </summary>
    private static RsaLicenseVerifier VerifierWithUnknownKey()
    {
        using var rsa = RSA.Create(2048);
        return new RsaLicenseVerifier(rsa.ExportSubjectPublicKeyInfoPem());
    }

    [Fact]
    public void StartWithNoStoredKeyIsFreeAndTheDebugSwitchIsIgnored()
    {
        // No key has been saved, so the use case yields Free even though the provider was built
        // with the debug-pro switch.
        var state = new LoadLicenseStateUseCase(new NullLicenseVerifier(), _store, _provider).Execute(Now);

        Assert.Equal(PlanType.Free, state.PlanType);
        Assert.Equal(PlanType.Free, _provider.Capabilities.PlanType);
        Assert.Equal(EffectivePlanSource.RealLicense, _provider.PlanSource);
    }

    [Theory]
    [InlineData("   ", LicenseVerificationErrorCode.EmptyLicenseKey)]
    [InlineData("no-dot-here", LicenseVerificationErrorCode.InvalidFormat)]
    [InlineData("a.b.c", LicenseVerificationErrorCode.InvalidFormat)]
    [InlineData("***.QUJD", LicenseVerificationErrorCode.InvalidPayloadBase64)]
    [InlineData("QUJD.***", LicenseVerificationErrorCode.InvalidSignatureBase64)]
    [InlineData("eyJwbGFuIjoiUHJvIn0.QUJDRA", LicenseVerificationErrorCode.InvalidSignature)]
    public void MalformedOrUnsignedKeysAreRefusedAndThePlanStaysFree(string key, LicenseVerificationErrorCode expected)
    {
        // Each key fails at a different stage: blank text, wrong number of dot-separated parts,
        // bad base64 in either part, or a well-formed key whose signature does not match.
        var result = new ActivateLicenseUseCase(VerifierWithUnknownKey(), _store, _provider).Execute(key, Now);

        Assert.False(result.IsValid);
        Assert.Equal(expected, result.ErrorCode);
        Assert.Equal(PlanType.Free, _provider.Current.PlanType);
        // A refused key must not be persisted; Load returns an empty key rather than the rejected
        // text.
        Assert.Equal(string.Empty, _store.Load().LicenseKey);
    }

    [Fact]
    public void WithoutAPublicKeyEveryKeyIsRefused()
    {
        // Resolve throws in this build, and the null verifier answers InternalKeyUnavailable for a
        // well-formed key. A null key is reported as EmptyLicenseKey instead.
        Assert.Throws<InvalidOperationException>(() => LicensePublicKeySource.Resolve());
        Assert.Equal(LicenseVerificationErrorCode.InternalKeyUnavailable, new NullLicenseVerifier().Verify("eyJwbGFuIjoiUHJvIn0.QUJDRA", Now).ErrorCode);
        Assert.Equal(LicenseVerificationErrorCode.EmptyLicenseKey, new NullLicenseVerifier().Verify(null, Now).ErrorCode);
    }

    [Fact]
    public async Task GumroadRefusalKeepsFreeWithTheRefusalCode()
    {
        using var server = new LoopbackHttpServer();
        // Gumroad's "not found" reply, a 404 with success false, is mapped to InvalidSignature,
        // the same code as a bad local key.
        server.Route("/verify", 404, "{\"success\":false,\"message\":\"That license does not exist for the provided product.\"}");
        var useCase = new ActivateGumroadLicenseUseCase(new GumroadLicenseClient(null, server.BaseUrl + "verify"), _store, _provider);

        var result = await useCase.ExecuteAsync("ABCD-1234", Now);

        Assert.False(result.IsValid);
        Assert.Equal(LicenseVerificationErrorCode.InvalidSignature, result.ErrorCode);
        Assert.Equal(PlanType.Free, _provider.Current.PlanType);
        // The client sends exactly one request whose form-encoded body carries the key.
        Assert.Contains("license_key=ABCD-1234", Assert.Single(server.RequestBodies));
    }

    [Fact]
    public async Task GumroadServerErrorsAndSilenceAreReportedApart()
    {
        using var server = new LoopbackHttpServer();
        server.Route("/verify", 503, "busy");
        // A 5xx reply means the service answered but could not validate, which is kept apart from
        // a network failure.
        var unavailable = await new GumroadLicenseClient(null, server.BaseUrl + "verify").VerifyAsync("KEY");
        Assert.Equal(LicenseVerificationErrorCode.ExternalValidationUnavailable, unavailable.ErrorCode);

        // Binding to port 0 gets a free port from the OS. Stopping the listener leaves nothing
        // there, so the connection attempt fails at the network level.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var result = await new ActivateGumroadLicenseUseCase(new GumroadLicenseClient(null, $"http://127.0.0.1:{closedPort}/verify"), _store, _provider).ExecuteAsync("KEY", Now);
        Assert.Equal(LicenseVerificationErrorCode.ExternalValidationNetworkError, result.ErrorCode);
        Assert.Equal(PlanType.Free, _provider.Current.PlanType);
    }

    [Fact]
    public async Task RevalidationRunsOnlyWhenDueAndARefusalClearsTheStoredKey()
    {
        // The key is due for revalidation only one day after Now.
        _store.Save(new LocalLicenseCacheState { LicenseKey = "KEY", Source = "Gumroad", NextValidationUtc = Now.AddDays(1) });
        var refusing = new CountingGumroadClient(new GumroadVerifyResult(false, LicenseVerificationErrorCode.InvalidSignature, null, null, null, true, false));
        var service = new GumroadRevalidationService(refusing, _store, _provider);

        // Not yet due: the call returns false and the client is never contacted.
        Assert.False(await service.RevalidateIfDueAsync(Now));
        Assert.Equal(0, refusing.Calls);

        var offline = new CountingGumroadClient(new GumroadVerifyResult(false, LicenseVerificationErrorCode.ExternalValidationNetworkError, null, null, null, false, false));
        // An offline failure leaves both the key and its due time untouched, so the next call at
        // the same instant still runs.
        Assert.False(await new GumroadRevalidationService(offline, _store, _provider).RevalidateIfDueAsync(Now.AddDays(2)));
        Assert.Equal("KEY", _store.Load().LicenseKey);

        // A definite refusal returns true, clears the stored key and drops the plan to Free.
        Assert.True(await service.RevalidateIfDueAsync(Now.AddDays(2)));
        Assert.Equal(1, refusing.Calls);
        Assert.Equal(string.Empty, _store.Load().LicenseKey);
        Assert.Equal(PlanType.Free, _provider.Current.PlanType);
    }

    [Fact]
    public void FreePlanLocksThePaidToolsAndLimitsSavedSelections()
    {
        // The gate reads capabilities from the provider, which holds the Free plan because nothing
        // was activated.
        var gate = new ToolGatePolicy(_provider);

        Assert.True(gate.IsAllowed(ToolId.Pen));
        Assert.False(gate.IsAllowed(ToolId.ScreenshotVideo));
        Assert.False(gate.IsAllowed(ToolId.ShapeCircleFilled));
        Assert.Equal(Feature.Ocr, ToolGatePolicy.GetRequiredFeature(ToolId.ScreenshotOcr));
        Assert.Null(ToolGatePolicy.GetRequiredFeature(ToolId.ShapeCircle));
        // Locked radial options are reported by their string ids, while locked main sectors come
        // back as an ordered list of enum values.
        Assert.Contains("screenshot_gif", gate.GetLockedRadialOptionIds());
        Assert.Equal(new[] { RadialMenuSector.Counter, RadialMenuSector.LabelText, RadialMenuSector.PostIt, RadialMenuSector.Focus }, gate.GetLockedMainSectors());
        Assert.Equal(FreePlanCapabilities.FreeSavedSelectionLimit, _provider.Capabilities.MaxSavedSelections);
        Assert.False(_provider.Capabilities.IsFeatureEnabled(Feature.UnlimitedSavedSelections));
    }

    [Fact]
    public void LocalStoreKeepsTheRecordProtectedAndClearRemovesIt()
    {
        _store.Save(new LocalLicenseCacheState { LicenseKey = "KEY-1", CustomerEmail = "a@b.c" });

        // The raw file must not contain the key in plain text; with the reversing blob store, the
        // bytes on disk are the record reversed.
        Assert.DoesNotContain("KEY-1", File.ReadAllText(Path.Combine(_folder, "license.dat")));
        Assert.Equal("a@b.c", _store.Load().CustomerEmail);

        _store.Clear();
        // After Clear, Load still returns a record, but its key is empty.
        Assert.Equal(string.Empty, _store.Load().LicenseKey);
    }
}
