/*
 * Implements the service-provider side of SAML 2.0 sign-in: building a deflated AuthnRequest
 * redirect URL, producing this service's metadata, reading an identity provider's metadata into a
 * SamlIdp, and checking a POSTed response into a SamlResult. A caller creates an ID with
 * NewRequestId, passes it to RedirectUrl, and later passes the same ID inside a SamlExpectation to
 * Validate, which matches it against InResponseTo. Both ParseMetadata and Validate parse through
 * Load. Validate runs its checks in a fixed order and returns at the first failure, with only
 * Error set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

// SAML 2.0: Anmeldung am Identity Provider, Rückmeldung und Prüfung.
public static class Saml
{
    public const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
    public const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
    public const string Metadata = "urn:oasis:names:tc:SAML:2.0:metadata";
    public const string DSig = "http://www.w3.org/2000/09/xmldsig#";
    /// <summary>
    /// Compared with the decoded byte count, not the base64 text; Load also caps documents at
    /// 1,048,576 characters.
    /// </summary>
    public const int MaxResponseBytes = 512 * 1024;

    /// <summary>
    /// 20 random bytes become 40 lowercase hex characters; the leading underscore keeps the ID from
    /// starting with a digit, which an XML ID value may not do.
    /// </summary>
    public static string NewRequestId() =>
        "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    // Anmeldeanforderung als Adresse zum Identity Provider (HTTP-Redirect-Binding).
    public static string RedirectUrl(string ssoUrl, string spEntityId, string acsUrl, string requestId, string relayState, DateTime now)
    {
        var xml = new StringBuilder();
        // No XML declaration, because the bare AuthnRequest element is what gets deflated and
        // encoded.
        var settings = new XmlWriterSettings { OmitXmlDeclaration = true };
        using (var w = XmlWriter.Create(xml, settings))
        {
            w.WriteStartElement("samlp", "AuthnRequest", Protocol);
            // Declares the saml prefix on the root so the Issuer element below reuses it.
            w.WriteAttributeString("xmlns", "saml", null!, Assertion);
            w.WriteAttributeString("ID", requestId);
            w.WriteAttributeString("Version", "2.0");
            // ToUniversalTime treats a DateTime of Unspecified kind as local time before the "Z"
            // suffix is written.
            w.WriteAttributeString("IssueInstant", now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            w.WriteAttributeString("Destination", ssoUrl);
            w.WriteAttributeString("AssertionConsumerServiceURL", acsUrl);
            w.WriteAttributeString("ProtocolBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
            w.WriteElementString("saml", "Issuer", Assertion, spEntityId);
            w.WriteStartElement("samlp", "NameIDPolicy", Protocol);
            w.WriteAttributeString("Format", "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified");
            w.WriteAttributeString("AllowCreate", "true");
            w.WriteEndElement();
            w.WriteEndElement();
        }
        using var buffer = new MemoryStream();
        // DeflateStream writes raw DEFLATE with no zlib header; leaveOpen keeps buffer usable, and
        // disposing the deflate stream flushes the last block, so ToArray must come after this
        // block.
        using (var deflate = new DeflateStream(buffer, CompressionLevel.Optimal, true))
        {
            var bytes = Encoding.UTF8.GetBytes(xml.ToString());
            deflate.Write(bytes, 0, bytes.Length);
        }
        var separator = ssoUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        // Base64 may contain '+', '/' and '=', so it is percent-escaped before going into the
        // query string.
        return ssoUrl + separator + "SAMLRequest=" + Uri.EscapeDataString(Convert.ToBase64String(buffer.ToArray()))
            + "&RelayState=" + Uri.EscapeDataString(relayState);
    }

    // Metadaten des Diensts für den Identity Provider, als XML.
    public static string SpMetadata(string spEntityId, string acsUrl)
    {
        var xml = new StringBuilder();
        // When writing into a StringBuilder, the writer declares utf-16 regardless of this
        // Encoding setting, which is why the declaration is rewritten on return.
        var settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };
        using (var w = XmlWriter.Create(xml, settings))
        {
            w.WriteStartElement("md", "EntityDescriptor", Metadata);
            w.WriteAttributeString("entityID", spEntityId);
            w.WriteStartElement("md", "SPSSODescriptor", Metadata);
            w.WriteAttributeString("AuthnRequestsSigned", "false");
            w.WriteAttributeString("WantAssertionsSigned", "true");
            w.WriteAttributeString("protocolSupportEnumeration", Protocol);
            w.WriteElementString("md", "NameIDFormat", Metadata, "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified");
            w.WriteStartElement("md", "AssertionConsumerService", Metadata);
            w.WriteAttributeString("Binding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
            w.WriteAttributeString("Location", acsUrl);
            w.WriteAttributeString("index", "0");
            w.WriteAttributeString("isDefault", "true");
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }
        return xml.ToString().Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"", StringComparison.Ordinal);
    }

    // Lädt XML ohne DTDs und ohne externe Auflösung.
    public static XmlDocument Load(string xml)
    {
        // Whitespace must be kept exactly, since signature digests are computed over the canonical
        // form and dropped whitespace would change it.
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 1024 * 1024,
        });
        doc.Load(reader);
        return doc;
    }

    // Liest Name und Adresse der Anmeldung aus den Metadaten des Identity Providers.
    public static SamlIdp? ParseMetadata(string xml, out string error)
    {
        error = string.Empty;
        XmlDocument doc;
        try { doc = Load(xml); }
        catch (XmlException) { error = "Die Metadaten sind kein gültiges XML."; return null; }
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("md", Metadata);
        ns.AddNamespace("ds", DSig);
        // Finds the first EntityDescriptor in document order that has an IDPSSODescriptor child,
        // so metadata wrapped in an aggregate of several entities is also accepted.
        if (doc.SelectSingleNode("//md:EntityDescriptor[md:IDPSSODescriptor]", ns) is not XmlElement entity)
        {
            error = "Die Metadaten beschreiben keinen Identity Provider.";
            return null;
        }
        // Cannot be null because the predicate above required this child.
        var idp = (XmlElement)entity.SelectSingleNode("md:IDPSSODescriptor", ns)!;
        // Only the HTTP-Redirect endpoint is taken, matching the binding RedirectUrl produces; if
        // several exist, the first one wins.
        var redirect = idp.SelectSingleNode("md:SingleSignOnService[@Binding='urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect']", ns) as XmlElement;
        if (redirect == null || !ExternalAuthValidation.SafeUrl(redirect.GetAttribute("Location")))
        {
            error = "Die Metadaten nennen keine https-Adresse für HTTP-Redirect.";
            return null;
        }
        var certificates = new List<X509Certificate2>();
        // Keys without a use attribute or marked signing are collected; encryption-only keys are
        // skipped, and each certificate element may add several entries through AddRange.
        foreach (XmlElement key in idp.SelectNodes("md:KeyDescriptor[not(@use) or @use='signing']//ds:X509Certificate", ns)!)
        {
            certificates.AddRange(SamlCertificates.Parse(key.InnerText));
        }
        if (certificates.Count == 0)
        {
            error = "Die Metadaten enthalten kein Signaturzertifikat.";
            return null;
        }
        // GetAttribute returns an empty string when entityID is missing, so EntityId can be empty.
        return new SamlIdp(entity.GetAttribute("entityID"), redirect.GetAttribute("Location"), certificates);
    }

    // Prüft die Rückmeldung des Identity Providers: Zertifikat, Signatur, Ziel und Zeit.
    public static SamlResult Validate(string base64Response, SamlExpectation expect, IReadOnlyList<X509Certificate2> certs, DateTime now)
    {
        var result = new SamlResult();
        // Failures come back as a SamlResult whose Error is set, so callers must check Ok rather
        // than catch exceptions.
        if (certs.Count == 0) { result.Error = "Für SAML ist kein Zertifikat des Identity Providers hinterlegt."; return result; }

        XmlDocument doc;
        try
        {
            // Malformed base64 throws FormatException and a forbidden DTD or oversize document
            // throws XmlException; both become the same unreadable error.
            var data = Convert.FromBase64String(base64Response);
            if (data.Length > MaxResponseBytes) { result.Error = "Die SAML-Antwort ist zu groß."; return result; }
            doc = Load(Encoding.UTF8.GetString(data));
        }
        catch (Exception e) when (e is FormatException or XmlException) { result.Error = "Die SAML-Antwort ist nicht lesbar."; return result; }

        var nsManager = new XmlNamespaceManager(doc.NameTable);
        nsManager.AddNamespace("samlp", Protocol);
        nsManager.AddNamespace("saml", Assertion);
        nsManager.AddNamespace("ds", DSig);

        if (doc.DocumentElement is not { LocalName: "Response", NamespaceURI: Protocol } response)
        {
            result.Error = "Das ist keine SAML-Antwort.";
            return result;
        }
        // Only the top-level StatusCode is read; a missing one yields null, which is not Success.
        var status = (response.SelectSingleNode("samlp:Status/samlp:StatusCode", nsManager) as XmlElement)?.GetAttribute("Value");
        if (status != "urn:oasis:names:tc:SAML:2.0:status:Success")
        {
            result.Error = "Der Identity Provider hat die Anmeldung abgelehnt.";
            return result;
        }
        // Searches the whole document, so an encrypted assertion anywhere causes rejection.
        if (doc.GetElementsByTagName("EncryptedAssertion", Assertion).Count > 0)
        {
            result.Error = "Verschlüsselte Assertions werden nicht unterstützt. Schalte die Verschlüsselung beim Identity Provider für diesen Dienst aus.";
            return result;
        }
        var assertions = doc.GetElementsByTagName("Assertion", Assertion);
        // The document-wide count must be one and that assertion must be a direct child of
        // Response, so the assertion checked and read below is the only one present.
        if (assertions.Count != 1 || response.SelectSingleNode("saml:Assertion", nsManager) is not XmlElement assertion)
        {
            result.Error = "Die SAML-Antwort muss genau eine Assertion enthalten.";
            return result;
        }

        // Signatur der Antwort oder der Assertion muss von einem hinterlegten Zertifikat stammen.
        var responseSigned = Signed(doc, response, certs);
        var assertionSigned = Signed(doc, assertion, certs);
        if (responseSigned == false || assertionSigned == false) { result.Error = "Die Signatur der SAML-Antwort stimmt nicht."; return result; }
        if (responseSigned == null && assertionSigned == null) { result.Error = "Die SAML-Antwort ist nicht signiert."; return result; }

        var destination = response.GetAttribute("Destination");
        // Destination is optional; when present it must equal AcsUrl exactly.
        if (!string.IsNullOrEmpty(destination) && destination != expect.AcsUrl)
        {
            result.Error = "Die SAML-Antwort ist für eine andere Adresse bestimmt.";
            return result;
        }
        // An absent InResponseTo is tolerated here; a present one must equal the request ID.
        if (!string.Equals(response.GetAttribute("InResponseTo"), expect.RequestId, StringComparison.Ordinal) && response.HasAttribute("InResponseTo"))
        {
            result.Error = "Die SAML-Antwort gehört zu einer anderen Anmeldung.";
            return result;
        }
        var issuer = assertion.SelectSingleNode("saml:Issuer", nsManager)?.InnerText.Trim() ?? string.Empty;
        // The issuer check is skipped when no IdP entity ID is expected.
        if (expect.IdpEntityId.Length > 0 && issuer != expect.IdpEntityId) { result.Error = "Die Assertion stammt von einem anderen Identity Provider."; return result; }

        var skew = ExternalJwt.Skew;
        if (assertion.SelectSingleNode("saml:Conditions", nsManager) is not XmlElement conditions)
        {
            result.Error = "Die Assertion nennt keine Gültigkeit.";
            return result;
        }
        // NotBefore is optional; if Skew were two minutes, NotBefore 12:00 would be accepted from
        // 11:58.
        if (Time(conditions, "NotBefore") is { } notBefore && notBefore - skew > now)
        {
            result.Error = "Die Assertion gilt noch nicht. Geht eine Uhr falsch?";
            return result;
        }
        // NotOnOrAfter is required: a missing or unparsable value counts as expired.
        if (Time(conditions, "NotOnOrAfter") is not { } notOnOrAfter || notOnOrAfter + skew <= now)
        {
            result.Error = "Die Assertion ist abgelaufen.";
            return result;
        }
        // Audience values from every restriction are pooled; with no restriction the list is empty
        // and the check fails.
        var audiences = conditions.SelectNodes("saml:AudienceRestriction/saml:Audience", nsManager)!
            .Cast<XmlNode>().Select(n => n.InnerText.Trim()).ToList();
        if (!audiences.Contains(expect.SpEntityId, StringComparer.Ordinal))
        {
            result.Error = "Die Assertion ist für einen anderen Dienst bestimmt (Audience).";
            return result;
        }
        // Für dieses Ziel und diese Anmeldung bestätigte Assertion.
        var confirmed = assertion.SelectNodes("saml:Subject/saml:SubjectConfirmation[@Method='urn:oasis:names:tc:SAML:2.0:cm:bearer']/saml:SubjectConfirmationData", nsManager)!
            .Cast<XmlElement>().ToList().Any(c => c.GetAttribute("Recipient") == expect.AcsUrl
                && c.GetAttribute("InResponseTo") == expect.RequestId
                && Time(c, "NotOnOrAfter") is { } end && end + skew > now);
        if (!confirmed)
        {
            result.Error = "Die Assertion ist nicht für diese Anmeldung bestätigt (SubjectConfirmation).";
            return result;
        }

        result.NameId = assertion.SelectSingleNode("saml:Subject/saml:NameID", nsManager)?.InnerText.Trim() ?? string.Empty;
        result.AssertionId = assertion.GetAttribute("ID");
        // Stored without the skew, so it is the asserted end time in UTC.
        result.ValidUntil = notOnOrAfter;
        // Values are stored under both Name and FriendlyName and repeated attributes merge;
        // because the dictionary ignores case, a FriendlyName equal to Name adds the same values
        // twice.
        foreach (XmlElement attribute in assertion.SelectNodes("saml:AttributeStatement/saml:Attribute", nsManager)!)
        {
            var values = attribute.SelectNodes("saml:AttributeValue", nsManager)!
                .Cast<XmlNode>().Select(v => v.InnerText.Trim()).Where(v => v.Length > 0).ToList();
            foreach (var name in new[] { attribute.GetAttribute("Name"), attribute.GetAttribute("FriendlyName") }
                .Where(k => k.Length > 0))
            {
                if (!result.Attributes.TryGetValue(name, out var list)) { result.Attributes[name] = list = []; }
                list.AddRange(values);
            }
        }
        // Fields and attributes stay filled, but Ok becomes false.
        if (result.NameId.Length == 0 || result.AssertionId.Length == 0) { result.Error = "Die Assertion nennt keine Person."; }
        return result;
    }

    /// <summary>
    /// Values without an offset are taken as UTC and values with one are converted to UTC; missing
    /// or unparsable attributes give null.
    /// </summary>
    private static DateTime? Time(XmlElement e, string name) =>
        DateTime.TryParse(e.GetAttribute(name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) ? time : null;

    /// <summary>
    /// Accepted algorithms are RSA and ECDSA with SHA-256, SHA-384 or SHA-512; anything else makes
    /// Signed return false.
    /// </summary>
    private static readonly string[] SignatureMethods = ["http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384",
        "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512", "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256",
        "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384", "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512"];
    /// <summary>
    /// Accepted transforms are enveloped signature, exclusive canonicalization with or without
    /// comments, and inclusive canonicalization 1.0.
    /// </summary>
    private static readonly string[] Transforms = ["http://www.w3.org/2000/09/xmldsig#enveloped-signature", "http://www.w3.org/2001/10/xml-exc-c14n#",
        "http://www.w3.org/2001/10/xml-exc-c14n#WithComments", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315"];

    // Signatur eines Elements: bekanntes Verfahren, eine Bezugsstelle auf dieses Element, gültige Transformationen.
    private static bool? Signed(XmlDocument doc, XmlElement element, IReadOnlyList<X509Certificate2> certs)
    {
        // Only a Signature that is a direct child counts; one nested deeper does not sign this
        // element.
        var signatures = element.ChildNodes.OfType<XmlElement>()
            .Where(n => n.LocalName == "Signature" && n.NamespaceURI == DSig).ToList();
        if (signatures.Count == 0) { return null; }
        if (signatures.Count > 1) { return false; }
        var id = element.GetAttribute("ID");
        // The ID must exist and occur once across the document, counting ID, Id and id attributes,
        // so the reference cannot point to a second element with the same value.
        if (id.Length == 0 || CountIds(doc.DocumentElement!, id) != 1) { return false; }
        var signed = new StrictSignedXml(element);
        try { signed.LoadXml(signatures[0]); }
        catch (CryptographicException) { return false; }
        // Requires exactly one Reference, pointing at "#" plus this element's ID, with an accepted
        // method and only accepted transforms.
        if (signed.SignedInfo is not { References.Count: 1 }
            || signed.SignedInfo.References[0] is not Reference reference || reference.Uri != "#" + id
            || !SignatureMethods.Contains(signed.SignedInfo.SignatureMethod!)
            || Enumerable.Range(0, reference.TransformChain.Count).Any(i => !Transforms.Contains(reference.TransformChain[i].Algorithm)))
        {
            return false;
        }
        foreach (var certificate in certs)
        {
            // verifySignatureOnly is true, so only the key is checked, not the certificate chain;
            // a throwing certificate is skipped and the next one is tried.
            try { if (signed.CheckSignature(certificate, true)) { return true; } }
            catch (CryptographicException) { }
        }
        return false;
    }

    // Ein Element nur als Signaturbezugsstelle, wenn genau dieses Element den Wert trägt.
    private sealed class StrictSignedXml : SignedXml
    {
        private readonly XmlElement _element;
        public StrictSignedXml(XmlElement element) : base(element) { _element = element; }
        /// <summary>
        /// Any reference resolves only to the element being checked, and only when its ID matches;
        /// other values resolve to nothing.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
            _element.GetAttribute("ID") == idValue ? _element : null;
    }

    /// <summary>
    /// Walks the root and all descendants, counting attributes whose local name is ID, Id or id, in
    /// any namespace, whose value equals id.
    /// </summary>
    private static int CountIds(XmlElement root, string id)
    {
        var count = 0;
        foreach (XmlElement element in root.SelectNodes("descendant-or-self::*")!)
        {
            foreach (XmlAttribute attribute in element.Attributes)
            {
                var name = attribute.LocalName;
                if ((name is "ID" or "Id" or "id") && attribute.Value == id)
                {
                    count++;
                }
            }
        }
        return count;
    }
}

/// <summary>
/// Produced by ParseMetadata with the entity ID, HTTP-Redirect location and signing certificates.
/// </summary>
public sealed record SamlIdp(string EntityId, string SsoUrl, List<X509Certificate2> Certificates);

public sealed class SamlResult
{
    /// <summary>
    /// A new SamlResult has an empty Error and is therefore Ok; only Validate's failure paths
    /// change that.
    /// </summary>
    public bool Ok => Error.Length == 0;
    public string Error { get; set; } = string.Empty;
    public string NameId { get; set; } = string.Empty;
    public string AssertionId { get; set; } = string.Empty;
    public DateTime ValidUntil { get; set; }
    // Alle Attribute der Assertion je Name (Name und FriendlyName) mit allen Werten.
    public Dictionary<string, List<string>> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);
}

// Bekannte Angaben an die Assertion, gegen welche geprüft wird.
public sealed record SamlExpectation(string SpEntityId, string AcsUrl, string RequestId, string IdpEntityId);
