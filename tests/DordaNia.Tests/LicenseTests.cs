/*
 * Checks how licence files are classified, that a failed import never overwrites the licence
 * already stored, and how a trial request reports a refusal or an unreachable server. Each test
 * points XDG_CONFIG_HOME and the trial URL variable at its own temp state, so the licence path
 * lands inside the temp folder, and Dispose restores both variables. Licence files are built from
 * real fields for this machine with a signature that cannot verify, so validation gets as far as
 * the signature check. A local LicenseServer stands in for the trial endpoint when the request is
 * refused, and a port with nothing listening on it is used for the unreachable case.
 */
using System.Text.Json;
using DordaNia.Core.Licensing;
using DordaNia.Stubs;

namespace DordaNia.Tests;

// LicenseService.LicenseFolder is ApplicationData, which .NET on Linux reads from XDG_CONFIG_HOME
// on every call: each test points it (and the trial URL) at its own temp state and restores both.
[Collection("db")]
public sealed class LicenseTests : IDisposable
{
    private const string TrialUrlVar = "CALDAVEL_TRIAL_URL";
    /// <summary>
    /// Both old values are read when the instance is created, before the constructor overrides
    /// anything, so Dispose can put them back.
    /// </summary>
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _oldUrl = Environment.GetEnvironmentVariable(TrialUrlVar);
    private readonly string _dir = TestAudio.TempDir();

    public LicenseTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        // Fails at once if the licence path does not fall under the temp folder, before any test
        // can write to a real licence.
        Assert.StartsWith(_dir, LicenseService.LicensePath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Environment.SetEnvironmentVariable(TrialUrlVar, _oldUrl);
        Directory.Delete(_dir, recursive: true);
    }

    private string Write(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // A licence for this machine, within its dates, as a trial of this build's channel: only the
    // signature is missing or made up, so it reaches both signature checks.
    private string Licence(string name, string signature) => Write(name, JsonSerializer.Serialize(new LicenseData
    {
        Licensee = "Radio Prueba", Edition = LicenseService.TrialEdition, Hwid = HwidGenerator.GetHwid(),
        IssuedAt = DateTime.UtcNow.ToString("yyyy-MM-dd"), ExpiresAt = DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd"),
        Signature = signature,
    }));

    [Fact]
    public void Validate_ClassifiesMissingCorruptAndForgedFiles()
    {
        // With nothing written at LicensePath, Validate with no argument gives NotFound.
        Assert.Equal(LicenseStatus.NotFound, LicenseService.Validate().Status);
        Assert.Equal(LicenseStatus.Corrupted, LicenseService.Validate(Write("bad.lic", "{\"Licensee\": ")).Status);
        // Both cut-off JSON and a JSON null count as Corrupted, not as an exception.
        Assert.Equal(LicenseStatus.Corrupted, LicenseService.Validate(Write("null.lic", "null")).Status);

        var unsigned = LicenseService.Validate(Licence("unsigned.lic", ""));
        Assert.Equal(LicenseStatus.InvalidSignature, unsigned.Status);
        // The parsed data is returned even though the signature fails.
        Assert.Equal("Radio Prueba", unsigned.Data?.Licensee);
        Assert.False(unsigned.IsValid);
        // Well-formed base64 of 256 computed bytes still fails verification, so it gives
        // InvalidSignature rather than Corrupted.
        string forged = Convert.ToBase64String(Enumerable.Range(0, 256).Select(i => (byte)(i * 37 + 11)).ToArray());
        Assert.Equal(LicenseStatus.InvalidSignature, LicenseService.Validate(Licence("forged.lic", forged)).Status);
    }

    [Fact]
    public void Import_OfInvalidFile_LeavesLicenceInAppDataUntouched()
    {
        Assert.Equal(LicenseStatus.NotFound, LicenseService.Import(Path.Combine(_dir, "none.lic")).Status);
        Assert.Equal(LicenseStatus.InvalidSignature, LicenseService.Import(Licence("unsigned.lic", "")).Status);
        // Neither failed import created the licence file.
        Assert.False(File.Exists(LicenseService.LicensePath));

        Directory.CreateDirectory(LicenseService.LicenseFolder);
        File.WriteAllText(LicenseService.LicensePath, "current");
        Assert.Equal(LicenseStatus.Corrupted, LicenseService.Import(Write("bad.lic", "not json")).Status);
        Assert.Equal(LicenseStatus.InvalidSignature, LicenseService.Import(Licence("unsigned.lic", "")).Status);
        // Neither the corrupt import nor the one with an invalid signature replaced the file
        // already stored.
        Assert.Equal("current", File.ReadAllText(LicenseService.LicensePath));
    }

    [Fact]
    public async Task TrialRequest_RefusedOrUnreachable_ThrowsMessageForUser()
    {
        // The server is disposed before the second half, which needs nothing listening.
        using (var server = new LicenseServer())
        {
            Environment.SetEnvironmentVariable(TrialUrlVar, server.Url);
            var refused = await Assert.ThrowsAsync<TrialRequestException>(() =>
                TrialService.RequestAsync("Radio Prueba", "radio@prueba.test", "600000000", "1.0.0"));
            // The server's refusal text becomes the exception message exactly, and no licence is
            // written.
            Assert.Equal(LicenseServer.Refusal, refused.Message);
            Assert.False(File.Exists(LicenseService.LicensePath));
        }

        // Nothing is started on the port that LicenseServer.FreePort gives, so the connection
        // fails.
        Environment.SetEnvironmentVariable(TrialUrlVar, $"http://127.0.0.1:{LicenseServer.FreePort()}/api/trial.php");
        var unreachable = await Assert.ThrowsAsync<TrialRequestException>(() =>
            TrialService.RequestAsync("Radio Prueba", "radio@prueba.test", "600000000", "1.0.0"));
        // The user sees a Spanish connection-error message rather than the raw network exception.
        Assert.StartsWith("No se pudo conectar con el servidor", unreachable.Message);
    }
}
