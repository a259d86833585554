// Stands in for an identity provider (an OpenID Connect / OAuth2 authorization server and a SAML 2.0 IdP).
// POST /login {username, email, groups} signs a person in at the provider; POST /clients {clientId, secret}
// registers a client. Then: OIDC discovery, /authorize (code flow with PKCE), /token, /userinfo, /jwks;
// SAML /saml/metadata and /saml/sso (HTTP-Redirect in, a signed Response as an auto-posting form out).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;

public sealed class IdentityProvider : IStandIn
{
    private sealed record Person(string Username, string Email, string[] Groups);
    private sealed record Grant(string ClientId, string Redirect, string Nonce, string Challenge, string Scope, Person Who);

    private readonly RSA _key = RSA.Create(2048);
    private readonly X509Certificate2 _cert;
    private readonly ConcurrentDictionary<string, string> _clients = new();
    private readonly ConcurrentDictionary<string, Grant> _codes = new();
    private readonly ConcurrentDictionary<string, Person> _access = new();
    private Person? _current;

    public IdentityProvider()
    {
        var req = new CertificateRequest("CN=idp.stand-in", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        _cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public string Name => "idp";

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Issuer(HttpRequest r) => r.Scheme + "://" + r.Host;

    public void Map(WebApplication app)
    {
        app.MapPost("/login", (JsonElement p) =>
        {
            _current = new Person(p.GetProperty("username").GetString()!, p.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "",
                p.TryGetProperty("groups", out var g) ? g.EnumerateArray().Select(x => x.GetString()!).ToArray() : []);
            return Results.Ok();
        });
        app.MapPost("/clients", (JsonElement p) => { _clients[p.GetProperty("clientId").GetString()!] = p.GetProperty("secret").GetString()!; return Results.Ok(); });
        app.MapGet("/.well-known/openid-configuration", (HttpRequest r) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(r),
            ["authorization_endpoint"] = Issuer(r) + "/authorize",
            ["token_endpoint"] = Issuer(r) + "/token",
            ["userinfo_endpoint"] = Issuer(r) + "/userinfo",
            ["jwks_uri"] = Issuer(r) + "/jwks",
            ["response_types_supported"] = new[] { "code" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
        }));
        app.MapGet("/jwks", () =>
        {
            var k = _key.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", kid = "k1", use = "sig", alg = "RS256", n = B64(k.Modulus!), e = B64(k.Exponent!) } } });
        });
        app.MapGet("/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            var redirect = q["redirect_uri"].ToString();
            // Clients register only a secret, so any redirect_uri is accepted here. A real
            // provider accepts only redirect addresses registered for the client.
            if (!_clients.ContainsKey(q["client_id"].ToString()) || q["response_type"] != "code" || redirect.Length == 0)
            {
                return Results.BadRequest("invalid_request");
            }
            if (_current is null)
            {
                return Results.Redirect(redirect + "?error=login_required&state=" + Uri.EscapeDataString(q["state"].ToString()));
            }
            var code = B64(RandomNumberGenerator.GetBytes(24));
            _codes[code] = new Grant(q["client_id"]!, redirect, q["nonce"].ToString(), q["code_challenge"].ToString(), q["scope"].ToString(), _current);
            return Results.Redirect(redirect + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"].ToString()));
        });
        app.MapPost("/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            string id = f["client_id"].ToString(), secret = f["client_secret"].ToString();
            var basic = r.Headers.Authorization.ToString();
            if (basic.StartsWith("Basic ", StringComparison.Ordinal))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..])).Split(':', 2);
                (id, secret) = (Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1]));
            }
            if (!_codes.TryRemove(f["code"].ToString(), out var grant) || grant.ClientId != id || !_clients.TryGetValue(id, out var known) || known != secret
                || grant.Redirect != f["redirect_uri"] || B64(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != grant.Challenge)
            {
                return Results.BadRequest(new { error = "invalid_grant" });
            }
            var access = B64(RandomNumberGenerator.GetBytes(24));
            // Access tokens stay in _access for the life of the process, so /userinfo keeps
            // accepting them after the 300 seconds announced. Codes are single use but have no
            // time limit either, unlike a real provider's short-lived ones.
            _access[access] = grant.Who;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new Dictionary<string, object> { ["iss"] = Issuer(r), ["aud"] = id, ["sub"] = Sub(grant.Who), ["iat"] = now, ["exp"] = now + 300, ["nonce"] = grant.Nonce };
            string? idToken = grant.Scope.Split(' ').Contains("openid") ? Jwt(claims) : null;
            return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 300, id_token = idToken });
        });
        app.MapGet("/userinfo", (HttpRequest r) =>
        {
            var h = r.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ", StringComparison.Ordinal) || !_access.TryGetValue(h[7..], out var who))
            {
                return Results.Unauthorized();
            }
            // email_verified is always true here, whatever address /login was given.
            return Results.Json(new { sub = Sub(who), id = Sub(who), preferred_username = who.Username, login = who.Username, email = who.Email, email_verified = true, groups = who.Groups });
        });
        app.MapGet("/saml/metadata", (HttpRequest r) => Results.Content(
            $"<md:EntityDescriptor xmlns:md=\"urn:oasis:names:tc:SAML:2.0:metadata\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" entityID=\"{Issuer(r)}/saml\">"
            + "<md:IDPSSODescriptor protocolSupportEnumeration=\"urn:oasis:names:tc:SAML:2.0:protocol\"><md:KeyDescriptor use=\"signing\"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>"
            + Convert.ToBase64String(_cert.RawData) + "</ds:X509Certificate></ds:X509Data></ds:KeyInfo></md:KeyDescriptor>"
            + $"<md:SingleSignOnService Binding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect\" Location=\"{Issuer(r)}/saml/sso\"/></md:IDPSSODescriptor></md:EntityDescriptor>",
            "application/samlmetadata+xml"));
        app.MapGet("/saml/sso", (HttpRequest r) =>
        {
            using var inflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(r.Query["SAMLRequest"].ToString())), CompressionMode.Decompress);
            var request = new XmlDocument();
            request.Load(inflate);
            var root = request.DocumentElement!;
            // Without a sign-in this gives 401 rather than a login page. Any signature on the
            // incoming request is not checked.
            if (_current is null)
            {
                return Results.Unauthorized();
            }
            var acs = root.GetAttribute("AssertionConsumerServiceURL");
            var response = Response(Issuer(r) + "/saml", root["Issuer", "urn:oasis:names:tc:SAML:2.0:assertion"]!.InnerText, acs, root.GetAttribute("ID"), _current);
            // The page carries no script to submit the form, so the client has to post
            // SAMLResponse and RelayState to the consumer address itself.
            return Results.Content($"<form method=\"post\" action=\"{acs}\"><input type=\"hidden\" name=\"SAMLResponse\" value=\"{Convert.ToBase64String(Encoding.UTF8.GetBytes(response))}\"/>"
                + $"<input type=\"hidden\" name=\"RelayState\" value=\"{System.Net.WebUtility.HtmlEncode(r.Query["RelayState"].ToString())}\"/></form>", "text/html");
        });
    }

    private static string Sub(Person p) => "u-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(p.Username)))[..12].ToLowerInvariant();

    private string Jwt(Dictionary<string, object> claims)
    {
        var head = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = "k1" })) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(claims));
        return head + "." + B64(_key.SignData(Encoding.ASCII.GetBytes(head), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    private string Response(string entity, string audience, string acs, string inResponseTo, Person who)
    {
        const string P = "urn:oasis:names:tc:SAML:2.0:protocol", A = "urn:oasis:names:tc:SAML:2.0:assertion";
        string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), until = DateTime.UtcNow.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ssZ");
        var aid = "_a" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var attrs = $"<saml:Attribute Name=\"email\"><saml:AttributeValue>{who.Email}</saml:AttributeValue></saml:Attribute><saml:Attribute Name=\"groups\">"
            + string.Concat(who.Groups.Select(g => $"<saml:AttributeValue>{g}</saml:AttributeValue>")) + "</saml:Attribute>";
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml($"<samlp:Response xmlns:samlp=\"{P}\" xmlns:saml=\"{A}\" ID=\"_r{aid[2..]}\" Version=\"2.0\" IssueInstant=\"{now}\" Destination=\"{acs}\" InResponseTo=\"{inResponseTo}\">"
            + $"<saml:Issuer>{entity}</saml:Issuer><samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></samlp:Status>"
            + $"<saml:Assertion ID=\"{aid}\" Version=\"2.0\" IssueInstant=\"{now}\"><saml:Issuer>{entity}</saml:Issuer>"
            + $"<saml:Subject><saml:NameID>{who.Username}</saml:NameID><saml:SubjectConfirmation Method=\"urn:oasis:names:tc:SAML:2.0:cm:bearer\">"
            + $"<saml:SubjectConfirmationData InResponseTo=\"{inResponseTo}\" Recipient=\"{acs}\" NotOnOrAfter=\"{until}\"/></saml:SubjectConfirmation></saml:Subject>"
            + $"<saml:Conditions NotBefore=\"{now}\" NotOnOrAfter=\"{until}\"><saml:AudienceRestriction><saml:Audience>{audience}</saml:Audience></saml:AudienceRestriction></saml:Conditions>"
            + $"<saml:AttributeStatement>{attrs}</saml:AttributeStatement></saml:Assertion></samlp:Response>");
        var assertion = (XmlElement)doc.GetElementsByTagName("Assertion", A)[0]!;
        var signed = new SignedXml(assertion) { SigningKey = _key };
        signed.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        var reference = new Reference("#" + aid) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signed.AddReference(reference);
        signed.KeyInfo = new KeyInfo();
        signed.KeyInfo.AddClause(new KeyInfoX509Data(_cert));
        signed.ComputeSignature();
        assertion.InsertAfter(doc.ImportNode(signed.GetXml(), true), assertion.FirstChild);
        return doc.OuterXml;
    }
}
