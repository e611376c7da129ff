/*
 * Runs the OIDC authorization-code login against an identity provider. PopulateConfiguration fills
 * in the authorize, token and userinfo endpoints from discovery. GenerateNonce and GenerateState
 * map a fresh state to a nonce before the user is sent to GetLoginURL, and on return
 * ValidateAndConsumeState trades the state back for its nonce exactly once.
 * ExchangeAuthCodeForTokenAsync swaps the code for tokens, and GetUserInfoAsync checks the ID
 * token, merges its claims beneath the userinfo response and takes the username from the
 * configured claim. Pending states sit in a static dictionary shared by all instances, and each
 * instance owns one HttpClient that Dispose releases.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;
using ModuleShared;
using SylaLor.AMPSettings;

namespace SylaLor.Authentication;

/// <summary>
/// Filled by GetUserInfoAsync from the merged userinfo and ID-token claims. Username is then
/// replaced with the value of the configured username claim.
/// </summary>
public class OidcUserInfo
{
    [JsonPropertyName("sub")]
    public string Sub { get; set; }
    [JsonPropertyName("username")]
    public string Username { get; set; }
    [JsonPropertyName("profile")]
    public string Profile { get; set; }
    [JsonPropertyName("email")]
    public string Email { get; set; }
    [JsonPropertyName("picture")]
    public string Picture { get; set; }
    [JsonPropertyName("groups")]
    public List<string> Groups { get; set; }
    [JsonPropertyName("roles")]
    public List<string> Roles { get; set; }
}

/// <summary>
/// Holds the tokens from a code exchange. When ExchangeAuthCodeForTokenAsync returns one,
/// AccessToken is never blank, while IdToken may be null.
/// </summary>
public class OidcTokenResponse
{
    public string AccessToken { get; init; }
    public string IdToken { get; init; }
}

public sealed class OidcAuth : IDisposable
{
    /// <summary>
    /// Shared settings object. PopulateConfiguration writes the discovered endpoints into it, and
    /// every request reads its endpoints and client credentials from it when the request is made.
    /// </summary>
    private LoginSettings _settings;
    private ILogger _log;
    /// <summary>
    /// A state older than ten minutes is purged and can't be consumed any more, so a login left
    /// open longer than that must start again.
    /// </summary>
    private static readonly TimeSpan StateTTL = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Static, so a state made by one OidcAuth instance can be consumed by another. Each entry is
    /// keyed by state and holds its UTC creation time and the nonce the ID token must carry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime createdAt, string nonce)> _pendingStates = new();
    public OidcAuth(LoginSettings settings, ILogger log)
    {
        _settings = settings;
        _log = log;
        OAuthHttpClient = new HttpClient(new HttpClientHandler()
        {
            ServerCertificateCustomValidationCallback = _settings.OIDCIgnoreTLSFailure ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator : null
        });
    }
    /// <summary>
    /// Produces 32 hex digits from a random GUID with no hyphens.
    /// </summary>
    public string GenerateNonce() => Guid.NewGuid().ToString("n");
    public string GenerateState(string nonce)
    {
        // Purging here limits the dictionary to states created in the last ten minutes.
        PurgeExpiredStates();
        var state = Guid.NewGuid().ToString("n");
        _pendingStates[state] = (DateTime.UtcNow, nonce);
        return state;
    }

    /// <summary>
    /// Each state works only once: TryRemove makes a second call with the same state return false,
    /// and two concurrent callers can't both succeed. Expired states are purged before the lookup,
    /// so a state made eleven minutes ago fails. A null or blank state returns false with nonce set
    /// to null.
    /// </summary>
    public bool ValidateAndConsumeState(string state, out string nonce)
    {
        PurgeExpiredStates();
        nonce = null;
        if (string.IsNullOrWhiteSpace(state))
            return false;
        if (_pendingStates.TryRemove(state, out var entry))
        {
            nonce = entry.nonce;
            return true;
        }
        return false;
    }

    private void PurgeExpiredStates()
    {
        // The cutoff is now minus ten minutes. If it is 12:00, an entry created at 11:49 is
        // removed and one created at 11:51 is kept.
        var cutoff = DateTime.UtcNow - StateTTL;
        // Keys are copied to a list before the loop, so entries are never removed from the
        // collection being looped over. TryGetValue skips keys that another thread removed in the
        // meantime.
        foreach (var key in _pendingStates.Keys.ToList())
        {
            if (_pendingStates.TryGetValue(key, out var entry) && entry.createdAt < cutoff)
                _pendingStates.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Returns null when no authorize endpoint is known, for example before PopulateConfiguration
    /// has run. Scopes are joined with %20, so openid and profile become scope=openid%20profile. A
    /// blank redirect_uri falls back to the configured one.
    /// </summary>
    public string GetLoginURL(string state, string nonce, string redirect_uri)
    {
        if (!string.IsNullOrWhiteSpace(_settings.OIDCAuthorizeEndpoint))
            return $"{_settings.OIDCAuthorizeEndpoint}?client_id={_settings.OIDCClientID}&response_type=code&scope={string.Join("%20", _settings.OIDCAuthorizeScopes)}&redirect_uri={(string.IsNullOrWhiteSpace(redirect_uri) ? _settings.OIDCRedirectUri : redirect_uri)}&state={state}&nonce={nonce}";
        else
            return null;
    }

    /// <summary>
    /// Fetches the issuer's discovery document and overwrites the three endpoints in the shared
    /// settings. Nothing is caught, so a failed request, bad JSON or a missing key reaches the
    /// caller.
    /// </summary>
    public async Task PopulateConfiguration(string issuer)
    {
        var configurationEndpoint = $"{issuer}/.well-known/openid-configuration";
        var request = await OAuthHttpClient.GetAsync(configurationEndpoint);
        var response = await request.Content.ReadAsStringAsync();

        var json = JObject.Parse(response);

        _settings.OIDCAuthorizeEndpoint = json["authorization_endpoint"]!.Value<string>();
        _settings.OIDCTokenEndpoint = json["token_endpoint"]!.Value<string>();
        _settings.OIDCUserInfoEndpoint = json["userinfo_endpoint"]!.Value<string>();
    }
    /// <summary>
    /// Returns null on a non-success status, a missing access_token or any exception. The log
    /// records only the status, or the exception type and message, never the response body.
    /// </summary>
    public async Task<OidcTokenResponse> ExchangeAuthCodeForTokenAsync(string code, string redirect_uri)
    {
        _log.Debug($"OIDC token exchange starting against endpoint '{_settings.OIDCTokenEndpoint}'.");
        try
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, _settings.OIDCTokenEndpoint)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "code", code },
                    { "redirect_uri", string.IsNullOrWhiteSpace(redirect_uri) ? _settings.OIDCRedirectUri : redirect_uri },
                    { "client_id", _settings.OIDCClientID },
                    { "client_secret", _settings.OIDCClientSecret }
                })
            };

            var response = await OAuthHttpClient.SendAsync(requestMessage).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log.Error($"OIDC token exchange failed with HTTP status {(int)response.StatusCode} ({response.StatusCode}).");
                return null;
            }

            var json = JObject.Parse(responseBody);
            var tokenResponse = new OidcTokenResponse
            {
                AccessToken = json["access_token"]?.Value<string>(),
                IdToken = json["id_token"]?.Value<string>()
            };

            if (string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
            {
                _log.Error("OIDC token exchange response contained no access_token.");
                return null;
            }

            _log.Debug($"OIDC token exchange succeeded (access_token present: {!string.IsNullOrWhiteSpace(tokenResponse.AccessToken)}, id_token present: {!string.IsNullOrWhiteSpace(tokenResponse.IdToken)}).");
            return tokenResponse;
        }
        catch (Exception ex)
        {
            _log.Error($"OIDC token exchange threw an exception: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns null when a present ID token fails validation, when the userinfo request or parse
    /// throws, or when the username claim is unset or missing from the merged claims. Without an ID
    /// token no nonce is checked, and only the userinfo response is used.
    /// </summary>
    public async Task<OidcUserInfo> GetUserInfoAsync(OidcTokenResponse tokens, string expectedNonce)
    {
        JObject idTokenClaims = null;
        if (!string.IsNullOrWhiteSpace(tokens.IdToken))
        {
            idTokenClaims = ValidateAndDecodeIdToken(tokens.IdToken, expectedNonce);
            if (idTokenClaims == null)
                return null;
        }

        var requestMessage = new HttpRequestMessage(HttpMethod.Get, _settings.OIDCUserInfoEndpoint)
        {
            Headers = { { "Authorization", "Bearer " + tokens.AccessToken } }
        };

        try
        {
            var response = await OAuthHttpClient.SendAsync(requestMessage).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var json = JObject.Parse(responseBody);

            if (idTokenClaims != null)
            {
                // Merge: fill in any claims the userinfo response did not supply.
                foreach (var prop in idTokenClaims.Properties())
                {
                    // Userinfo values win. With userinfo {email: a} and ID-token claims {email: b,
                    // sub: s}, the result has email a and sub s.
                    if (json[prop.Name] == null)
                        json[prop.Name] = prop.Value;
                }
            }

            var result = json.ToObject<OidcUserInfo>();

            // OIDCUsernameClaim is required. If it is set to preferred_username, that claim's
            // value replaces Username. If the claim is missing, the method logs the available
            // claim names and returns null.
            if (!string.IsNullOrWhiteSpace(_settings.OIDCUsernameClaim))
            {
                string value = json[_settings.OIDCUsernameClaim]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Username = value;
                }
                else
                {
                    var availableClaims = string.Join(", ", json.Properties().Select(p => p.Name));
                    _log.Error($"OIDC Username Claim '{_settings.OIDCUsernameClaim}' not found in user info response. Available claims: {availableClaims}");
                    return null;
                }
            }
            else
            {
                _log.Error("OIDC Username Claim is not set in configuration.");
                return null;
            }
            return result;
        }
        catch (Exception ex)
        {
            _log.WriteExceptionDebug(ex);
            return null;
        }
    }

    private JObject ValidateAndDecodeIdToken(string idToken, string expectedNonce)
    {
        try
        {
            var jwt = new Microsoft.IdentityModel.JsonWebTokens.JsonWebToken(idToken);

            // A token without an exp claim has a ValidTo of DateTime.MinValue and passes this
            // check.
            if (jwt.ValidTo != DateTime.MinValue && jwt.ValidTo < DateTime.UtcNow)
            {
                _log.Error("OIDC ID token has expired.");
                return null;
            }

            // The token is rejected unless the configured client ID is one of its audiences.
            if (!jwt.Audiences.Contains(_settings.OIDCClientID))
            {
                _log.Error("OIDC ID token audience does not include the configured client_id.");
                return null;
            }

            // The nonce is compared only when one is expected, so a blank expectedNonce skips the
            // check.
            if (!string.IsNullOrWhiteSpace(expectedNonce))
            {
                var nonce = jwt.Claims.FirstOrDefault(c => c.Type == "nonce")?.Value;
                if (nonce != expectedNonce)
                {
                    _log.Error("OIDC ID token nonce mismatch.");
                    return null;
                }
            }

            // Decode the payload segment without re-parsing the whole token.
            var payload = idToken.Split('.')[1];
            // Base64url drops its padding. A 22-character payload gives (4 - 22 % 4) % 4 = 2, so
            // two '=' are appended, and a length divisible by 4 gives 0. The '-' and '_'
            // characters are mapped back to '+' and '/' before decoding.
            var padding = (4 - payload.Length % 4) % 4;
            var jwtPayloadJson = Encoding.UTF8.GetString(
                Convert.FromBase64String(payload.Replace('-', '+').Replace('_', '/') + new string('=', padding)));
            return JObject.Parse(jwtPayloadJson);
        }
        catch (Exception ex)
        {
            _log.WriteExceptionDebug(ex);
            return null;
        }
    }

    /// <summary>
    /// Posts the token to the validation endpoint and returns the response's active flag, blocking
    /// the caller until the reply arrives. A response without active throws.
    /// </summary>
    public bool ValidateToken(string token, CancellationToken cancellationToken = default)
    {
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, _settings.OIDCValidationEndpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "token", token },
                { "client_id", _settings.OIDCClientID },
                { "client_secret", _settings.OIDCClientSecret }
            })
        };
        var json = JObject.Parse(OAuthHttpClient.SendAsync(requestMessage, cancellationToken).UnwrapTask().Content.ReadAsStringAsync(cancellationToken).UnwrapTask());
        return json["active"]!.Value<bool>();
    }
    /// <summary>
    /// Sends a refresh_token grant and returns the new access token, blocking the caller. A
    /// response without access_token throws.
    /// </summary>
    public string RefreshToken(string token, CancellationToken cancellationToken = default)
    {
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, _settings.OIDCTokenEndpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", token },
                { "client_id", _settings.OIDCClientID },
                { "client_secret", _settings.OIDCClientSecret }
            })
        };
        var resp = OAuthHttpClient.SendAsync(requestMessage, cancellationToken).UnwrapTask();
        var json = JObject.Parse(resp.Content.ReadAsStringAsync(cancellationToken).UnwrapTask());
        return json["access_token"]!.Value<string>();
    }
    /// <summary>
    /// Sends the revocation request and waits for it to complete; the response is not read.
    /// </summary>
    public void RevokeToken(string token, CancellationToken cancellationToken = default)
    {
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, _settings.OIDCRevokeEndpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "token", token },
                { "client_id", _settings.OIDCClientID },
                { "client_secret", _settings.OIDCClientSecret }
            })
        };
        OAuthHttpClient.SendAsync(requestMessage, cancellationToken).UnwrapTask();
    }
    /// <summary>
    /// Builds the logout URL with the token as id_token_hint. Only a null redirect_uri falls back
    /// to the configured one; an empty string is used as given, unlike the blank check in
    /// GetLoginURL.
    /// </summary>
    public string GetLogoutURL(string token, string redirect_uri = null)
    {
        return $"{_settings.OIDCLogoutEndpoint}?client_id={_settings.OIDCClientID}&id_token_hint={token}&post_logout_redirect_uri={redirect_uri ?? _settings.OIDCRedirectUri}";
    }
    /// <summary>
    /// Created in the constructor and owned by this instance. Every request method uses it, so none
    /// of them can be called after Dispose.
    /// </summary>
    private readonly HttpClient OAuthHttpClient;
    public void Dispose()
    {
        OAuthHttpClient?.Dispose();
    }
}
