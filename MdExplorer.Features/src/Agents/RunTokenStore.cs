/*
 * Issues random opaque tokens and maps each to its run claims in a concurrent in-memory
 * dictionary; a token stays valid until revoked, and empty, unknown or revoked tokens validate to
 * null.
 */
using System.Collections.Concurrent;
using MdExplorer.Abstractions.Agents;

namespace MdExplorer.Features.Agents;

using System;
using System.Security.Cryptography;


public class RunTokenStore : IRunTokenStore
{
    private readonly ConcurrentDictionary<string, RunTokenClaims> _tokens = new();

    public string Mint(RunTokenClaims claims)
    {
        if (claims == null) throw new ArgumentNullException(nameof(claims));
        // 32 random bytes become URL-safe Base64, with '+' and '/' swapped for '-' and '_' and
        // padding dropped, giving 43 characters.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        _tokens[token] = claims;
        return token;
    }

    public RunTokenClaims Validate(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        return _tokens.TryGetValue(token, out var claims) ? claims : null;
    }

    public void Revoke(string token)
    {
        if (string.IsNullOrEmpty(token)) return;
        _tokens.TryRemove(token, out _);
    }
}
