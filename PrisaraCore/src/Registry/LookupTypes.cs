/*
 * Plain data shapes for registry lookups, serialized with System.Text.Json, which writes the
 * byte[] fields as base64 strings. LookupResponse mirrors the descriptive fields of a
 * RegistryRecord, PfsServerHello and PfsSealed carry a session's key material and an encrypted
 * body, and LookupRequest says what is being looked up.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Prisara.Core.Util;

namespace Prisara.Core.Registry;

public sealed class LookupResponse
{
    public bool Found { get; set; }
    public string Host { get; set; } = "";
    public int Version { get; set; }
    /// <summary>
    /// A response that carries no status reads as closed, not active.
    /// </summary>
    public string Status { get; set; } = "closed";
    public string DocFile { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string BadgeId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Headline { get; set; } = "";
    public string StoryAuthor { get; set; } = "";
    public string StoryDate { get; set; } = "";
    public string StoryLocation { get; set; } = "";
    public string[] Tags { get; set; } = Array.Empty<string>();
    public string ContentHash { get; set; } = "";
    public long UpdatedUtc { get; set; }
    public string OriginDeviceId { get; set; } = "";
    public string DirectPublicKey { get; set; } = "";
    public string DirectEndpoint { get; set; } = "";
}

public sealed class PfsServerHello
{
    public string SessionId { get; set; } = "";
    public byte[] ServerPublicKeySpki { get; set; } = Array.Empty<byte>();
    public byte[] Salt { get; set; } = Array.Empty<byte>();
}

public sealed class PfsSealed
{
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    public byte[] Ciphertext { get; set; } = Array.Empty<byte>();
}

public sealed class LookupRequest
{
    /// <summary>
    /// Kind defaults to "name", so a request that sets only Value is a name lookup.
    /// </summary>
    public string Kind { get; set; } = "name";
    public string Value { get; set; } = "";
}
