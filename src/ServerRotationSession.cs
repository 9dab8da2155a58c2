using System.Text.Json;

namespace AmeisenBotX.Licensing;

/// <summary>Server-rotation lifecycle for one signed-in user: allowlist →
/// packages (verified) → lease heartbeat → package refresh on version bump.
/// The ruleset is replaced atomically, so a failed refresh keeps the old
/// one and an expired lease never corrupts it.
///
/// Failure model – the design's fail-mild rule: server rotations run while
/// you're *logged in*. Once we verified you had your licenses, we keep
/// honoring them through short outages (until they expire server-side);
/// only an explicit server revocation drops one immediately.</summary>
public sealed class ServerRotationSession(LicensingClient client, EnvelopeVerifier verifier, int engineVersion,
    TimeProvider? clock = null)
{
    private readonly object sync = new();
    private readonly TimeProvider time = clock ?? TimeProvider.System;

    /// <summary>Loaded rotations by key. Read and swapped atomically under
    /// <see cref="sync"/>.</summary>
    private Dictionary<string, LoadedRotation> loaded = new(StringComparer.Ordinal);
    /// <summary>Last reason per rotation key – for the UI ("update needed").</summary>
    public Dictionary<string, string> Errors { get; } = new(StringComparer.Ordinal);

    /// <summary>Fires on any change (records arriving, keys gone) so the
    /// bot can update its picker and re-resolve the active rotation.</summary>
    public event Action? Changed;

    /// <summary>
    /// All expiry checks read this UTC clock, so an injected TimeProvider controls them in tests.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;
    public IReadOnlyList<LoadedRotation> Rotations
    {
        // Returns a copy, so callers can iterate while keys are removed or the whole set is
        // swapped.
        get { lock (sync) return [.. loaded.Values]; }
    }

    public bool IsValid(string rotationKey)
    {
        // A null key finds nothing, and a lease counts as expired from the instant Now equals
        // ValidUntil.
        lock (sync) return loaded.TryGetValue(rotationKey ?? "", out var l) && Now < l.ValidUntil;
    }

    /// <summary>Pulls the allowlist, loads every rotation the engine can
    /// run, and atomically swaps the new set in. Returns the count; throws
    /// when something needed to decide (the allowlist itself) failed —
    /// a <see cref="LicensingApiException"/> with status 401 means the session
    /// is dead and the app must go logged-out.</summary>
    public async Task<int> RefreshAsync(CancellationToken ct = default)
    {
        var summaries = await client.AllowedRotationsAsync(ct);
        var next = new Dictionary<string, LoadedRotation>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        Dictionary<string, LoadedRotation> existing;
        // The snapshot is taken under the lock, but the lock is never held across the awaits
        // below.
        lock (sync) existing = loaded;
        foreach (var s in summaries)
        {
            // For a key seen for the first time, old stays null and KeepOld adds nothing.
            existing.TryGetValue(s.Key, out var old);
            try
            {
                var env = await client.PackageAsync(s.Key, s.Class, engineVersion, ct);
                var v = verifier.VerifyPackage(env, client.Account.UserId, client.DeviceId, s.Key, s.Class, engineVersion, Now);
                if (!v.Ok) { errors[s.Key] = v.Error; KeepOld(next, old); continue; }
                next[s.Key] = new LoadedRotation
                {
                    Info = s,
                    Package = v.Value,
                    ProfileJson = v.Value.Profile.GetRawText(),
                    ValidUntil = v.Value.ExpiresAt,
                };
            }
            // Rotation-level trouble drops the rotation; only a too-old
            // engine keeps the old copy.
            catch (LicensingApiException e) when (e.Status != 0)
            {
                errors[s.Key] = e.Error;
                if (e.Error == "engine_too_old") KeepOld(next, old);
            }
            // Without connectivity we can't prove anything: keep the old
            // copy and let the heartbeat loop extend or retire it (fail-mild)
            // instead of emptying the picker.
            catch (LicensingApiException) { KeepOld(next, old); }
        }
        // Keys missing from the new allowlist drop out here, and errors from earlier rounds are
        // replaced wholesale.
        lock (sync) { loaded = next; Errors.Clear(); foreach (var (k, v) in errors) Errors[k] = v; }
        // Raised outside the lock so handlers can read Rotations without blocking on it.
        Changed?.Invoke();
        return next.Count;
    }

    private static void KeepOld(Dictionary<string, LoadedRotation> next, LoadedRotation? old)
    { if (old is not null) next[old.Info.Key] = old; }

    /// <summary>One heartbeat round: lease each rotation; swap in package
    /// refreshes. Returns whether the server was reachable. Terminal
    /// verdicts (and an emptied allowlist) retire the affected key.</summary>
    public async Task<bool> RenewAllAsync(CancellationToken ct = default)
    {
        var reachable = true;
        var changed = false;
        var newVersion = false;
        // Iterates a snapshot, so Remove below changes only the live dictionary.
        foreach (var r in Rotations)
        {
            try
            {
                var lease = await client.LeaseAsync(r.Info.Key, ct);
                var v = verifier.VerifyLease(lease, client.Account.UserId, client.DeviceId, r.Info.Key, Now);
                if (v.Ok)
                {
                    // This mutates the shared record in place, so IsValid sees the extension
                    // without a swap.
                    lock (sync) r.ValidUntil = v.Value.ExpiresAt;
                    // A version mismatch on any key triggers one full RefreshAsync covering all
                    // keys.
                    newVersion |= v.Value.Version != r.Package.Version;
                }
                else changed |= Remove(r.Info.Key, v.Error);
            }
            catch (LicensingApiException e) when (e.Status == 0) { reachable = false; } // network down
            catch (LicensingApiException e) { changed |= Remove(r.Info.Key, e.Error); }
        }
        if (changed) Changed?.Invoke();
        // A bumped version means an edit to download and re-verify.
        if (newVersion && reachable)
        {
            // A non-network failure here, such as Unauthorized, propagates out of this method and
            // ends the renew loop.
            try { await RefreshAsync(ct); UpdatesApplied++; }
            catch (LicensingApiException e) when (e.Status == 0) { reachable = false; }
        }
        return reachable;
    }

    /// <summary>How many times a newer signed package replaced a loaded one.</summary>
    public int UpdatesApplied { get; private set; }

    /// <summary>Keep loaded rotations' leases fresh; package refresh on a
    /// version bump. Failures retry with capped backoff (1 s → doubling → 60 s) instead of
    /// waiting the full interval.</summary>
    public async Task RunRenewLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        var backoff = 1;
        while (!ct.IsCancellationRequested)
        {
            var wait = interval;
            try
            {
                if (await RenewAllAsync(ct)) backoff = 1;
                else
                {
                    wait = TimeSpan.FromSeconds(backoff);
                    // Waits run 1, 2, 4, 8, 16 and 32 s, then 60 s repeatedly until a round
                    // reaches the server.
                    backoff = Math.Min(backoff * 2, 60);
                }
            }
            catch (OperationCanceledException) { break; }
            // Delaying through the TimeProvider lets a fake clock drive this loop.
            try { await Task.Delay(wait, time, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Sign-out: everything leaves memory.</summary>
    public void Clear()
    {
        // A fresh dictionary replaces the old one, which leaves the snapshot held by a running
        // refresh untouched.
        lock (sync) { loaded = new(StringComparer.Ordinal); Errors.Clear(); }
        Changed?.Invoke();
    }

    private bool Remove(string key, string error)
    {
        // The error is recorded even when the key is already gone, and the result says whether
        // anything was removed.
        lock (sync) { Errors[key] = error; return loaded.Remove(key); }
    }
}

/// <summary>Presence payloads.</summary>
public static class PresenceStates
{
    public const string Launcher = "Launcher";
    public const string InGame = "InGame";
}
