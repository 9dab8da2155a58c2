namespace AmeisenBotX.Licensing;

/// <summary>An error answer from the licensing server.</summary>
public sealed class LicensingApiException : Exception
{
    public LicensingApiException(int status, string error, string message) : base(message)
    {
        Status = status;
        Error = error;
    }

    public int Status { get; }

    public string Error { get; }

    /// <summary>
    /// Anything the server decided to say: 401/403/404/409. A 429/503 or a dead network is not.
    /// </summary>
    public bool IsRefusal => Status is 401 or 403 or 404 or 409;
}

/// <summary>
/// Adds an X-Sig header to requests, signed with the client secret.
/// </summary>
public sealed class ClientGuard
{
    private byte[] secret;
    private readonly TimeProvider time;

    public ClientGuard(byte[] secret, TimeProvider? clock = null)
    {
        // The array is stored as passed, not copied.
        this.secret = secret;
        this.time = clock ?? TimeProvider.System;
    }

    /// <summary>False while no secret is held.</summary>
    public bool Active => secret.Length != 0;

    /// <summary>
    /// Does nothing while no secret is held.
    /// </summary>
    public void Sign(HttpRequestMessage req, string pathAndQuery, byte[] body)
    {
        // Signing is skipped silently, and the request goes out without X-Sig.
        if (secret.Length == 0)
        {
            return;
        }
        // Seconds come from the injected clock, so tests can pin them. A fresh nonce per call
        // signs identical requests differently. pathAndQuery and body must match what is actually
        // sent.
        var timestamp = time.GetUtcNow().ToUnixTimeSeconds();
        // TryAddWithoutValidation appends, so signing one request twice leaves two X-Sig values.
        req.Headers.TryAddWithoutValidation(ClientSignature.Header,
            ClientSignature.Make(secret, timestamp, ClientSignature.NewNonce(), req.Method.Method, pathAndQuery, body));
    }
}
