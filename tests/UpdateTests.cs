namespace AmeisenBotX.Licensing.Tests;

[Collection(nameof(StandInFixture))]
public class UpdateTests(StandInFixture standIn)
{
    [Fact]
    public async Task VersionChecksEveryMinimum()
    {
        LicensingClient client = standIn.Client();
        VersionResponse current = await client.VersionAsync("1.0.0", "1.0.0", RotationEngineInfo.Version);
        Assert.True(current.Compatible);
        Assert.Equal(1, current.Api);
        Assert.Equal((BuildKinds.Client, BuildKinds.Dll), (current.LatestClient.Kind, current.LatestDll.Kind));

        // Each later call drops one input below its floor while keeping the others valid: an older
        // client version, an empty dll version, and an engine one below MinEngine.
        Assert.False((await client.VersionAsync("0.9.9", "1.0.0", RotationEngineInfo.Version)).Compatible);
        Assert.False((await client.VersionAsync("1.0.0", "", RotationEngineInfo.Version)).Compatible);
        Assert.False((await client.VersionAsync("1.0.0", "1.0.0", current.MinEngine - 1)).Compatible);
    }

    [Fact]
    public async Task ManifestVerifiesOnlyAsSigned()
    {
        SignedEnvelope envelope = await standIn.Client().UpdateManifestAsync();
        EnvelopeVerifier verifier = standIn.Verifier();
        VerifyResult<UpdateManifestPayload> ok = verifier.VerifyUpdateManifest(envelope, "stable", DateTime.UtcNow);
        Assert.True(ok.Ok, ok.Error);
        Assert.Equal((BuildKinds.Client, BuildKinds.Dll), (ok.Value!.Client.Kind, ok.Value.Dll.Kind));

        Assert.Equal("wrong_channel", verifier.VerifyUpdateManifest(envelope, "beta", DateTime.UtcNow).Error);
        // Verifying at exactly ExpiresAt already counts as expired, so the expiry bound is
        // exclusive.
        Assert.Equal("expired", verifier.VerifyUpdateManifest(envelope, "stable", ok.Value.ExpiresAt).Error);
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        // Flipping one bit near the end keeps the base64 decodable but must break the signature
        // check.
        payload[^2] ^= 1;
        Assert.Equal("bad_signature", verifier.VerifyUpdateManifest(envelope with { Payload = Convert.ToBase64String(payload) }, "stable", DateTime.UtcNow).Error);

        var missing = await Assert.ThrowsAsync<LicensingApiException>(() => standIn.Client().UpdateManifestAsync("beta"));
        Assert.Equal(404, missing.Status);
    }

    [Fact]
    public async Task DownloadWritesTheSignedBuild()
    {
        LicensingClient client = await standIn.SignedInAsync();
        UpdateManifestPayload manifest = standIn.Verifier().VerifyUpdateManifest(await client.UpdateManifestAsync(), "stable", DateTime.UtcNow).Value!;
        string folder = Directory.CreateTempSubdirectory().FullName;
        string target = Path.Combine(folder, manifest.Dll.FileName);
        var progress = new ListProgress<(long Done, long Total)>();

        await client.DownloadBuildAsync(manifest.Dll.BuildId, target, progress: progress);
        Assert.True(EnvelopeVerifier.FileMatches(target, manifest.Dll.Sha256));
        // The final progress report must show done equal to total, both the manifest's size.
        Assert.Equal((manifest.Dll.Size, manifest.Dll.Size), progress[^1]);

        string other = Path.Combine(folder, "other.bin");
        var e = await Assert.ThrowsAsync<LicensingApiException>(() => client.DownloadBuildAsync(Guid.NewGuid(), other));
        Assert.Equal(404, e.Status);
        // A failed download must leave no file behind at the target path.
        Assert.False(File.Exists(other));
        Directory.Delete(folder, true);
    }
}
