/*
 * Data-only input classes for signup operations. Each is made of public auto-properties with no
 * logic or validation, so any checks on these values happen wherever they are read.
 * Reference-typed members are nullable and stay null when not set. Int and bool members fall back
 * to 0 and false, so an omitted number or flag looks the same as an explicit zero or false.
 */
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    public class SignupRegisterInput
    {
        public string? Name { get; set; }
        public string? Password { get; set; }
        public string? Email { get; set; }
        public string? Avatar { get; set; }
        /// <summary>
        /// Maps field keys to submitted string values. It is null when nothing was set, which
        /// differs from an empty dictionary.
        /// </summary>
        public Dictionary<string, string>? Fields { get; set; }
        public string? Key { get; set; }
        /// <summary>
        /// Both version numbers default to 0 when not supplied.
        /// </summary>
        public int PrivacyVersion { get; set; }
        public int TermsVersion { get; set; }
        public string? CaptchaToken { get; set; }
        public string? CaptchaAnswer { get; set; }
        public string? Website { get; set; }
    }

    public class SignupSettingsInput
    {
        public bool Enabled { get; set; }
        public string? EmailMode { get; set; }
        public string? AvatarMode { get; set; }
        public List<Services.SignupField>? Fields { get; set; }
        public int MinPassword { get; set; }
        public bool ManualApproval { get; set; }
        public string? KeyMode { get; set; }
        public Services.SignupRights? DefaultRights { get; set; }
        public string? PublicUrl { get; set; }
        public Dictionary<string, string>? Replacers { get; set; }
        public bool CookieBanner { get; set; }
        public List<Services.CookieService>? Services { get; set; }
        public bool CaptchaEnabled { get; set; }
        public string? CaptchaProvider { get; set; }
        public string? CaptchaSiteKey { get; set; }
        public string? CaptchaSecret { get; set; }
        public bool CaptchaRegistration { get; set; }
        public bool CaptchaPasswordReset { get; set; }
    }

    public class SignupDocInput
    {
        public string? Source { get; set; }
        public string? Format { get; set; }
        public bool Published { get; set; }
        public bool Material { get; set; }
    }

    public class SignupKeyInput
    {
        public string? Label { get; set; }
        public Services.SignupRights? Rights { get; set; }
        /// <summary>
        /// ValidDays and MaxUses are plain ints with no range limits here, so zero or negative
        /// values pass through unchanged.
        /// </summary>
        public int ValidDays { get; set; }
        public int MaxUses { get; set; }
        public bool AutoApprove { get; set; }
    }

    public class SignupActiveInput
    {
        public bool Active { get; set; }
    }

    public class SignupRejectInput
    {
        public string? Reason { get; set; }
    }

    public class SignupAcceptInput
    {
        public string? Doc { get; set; }
        /// <summary>
        /// Doc is a free string, and Version defaults to 0 when not set.
        /// </summary>
        public int Version { get; set; }
    }
}
