/*
 * Describes a server-issued update manifest with minimum versions and client and DLL entries.
 */
using System;

namespace AmeisenBotX.Licensing;

public sealed record UpdateManifestPayload(int Format, string Channel, DateTime IssuedAt, DateTime ExpiresAt,
    string MinClient, string MinDll, int MinEngine, UpdateEntry Client, UpdateEntry Dll);
