/*
 * Creates an account for one invited address and mails it a link to set its own password. The
 * account is created with a random password, its address is stored under the account id, a reset
 * token for the given number of hours is stored, and the invitation template is sent with the
 * link. A check that fails before creation returns Fail and creates nothing. A failed send leaves
 * the account and the token in place and reports the error.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.BetterJellyfin.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

// Einladung mit fertigem Konto: das Konto wird angelegt, die Adresse hinterlegt, und
// der Einladungslink (#bjinvite=) lässt den Eingeladenen sein Passwort selbst festlegen.
public partial class MailController
{
    /// <summary>
    /// list holds the recipient addresses, and exactly one is accepted here; hours sets the token
    /// lifetime, while untilText only appears in the mail.
    /// </summary>
    private async Task<ActionResult<object>> InviteAccountAsync(MailInviteInput input, List<string> list, string name,
        string note, int hours, string untilText, string domain, CancellationToken token)
    {
        // Ein Konto gehört zu genau einer Adresse.
        if (list.Count != 1)
        {
            return Fail("Ein Konto lässt sich nur an eine Adresse verschicken.");
        }

        // Surrounding spaces are dropped, so " guest " is checked and created as "guest".
        var userName = (input.UserName ?? string.Empty).Trim();
        if (userName.Length == 0)
        {
            return Fail("Bitte gib einen Benutzernamen an.");
        }

        if (_users.GetUserByName(userName) is not null)
        {
            return Fail("Dieser Benutzername ist schon vergeben.");
        }

        User user;
        try
        {
            // An ArgumentException from creating the account or from setting its password is
            // returned as the failure text.
            user = await _users.CreateUserAsync(userName).ConfigureAwait(false);
            // Bis der Eingeladene sein Passwort festlegt, gilt ein zufälliges, das niemand kennt;
            // ein leeres Passwort ließe jeden hinein.
            await _users.ChangePassword(user.Id, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            return Fail(ex.Message);
        }

        var id = user.Id.ToString("N");
        // The address is keyed by the account id in "N" form, 32 hex digits without hyphens.
        MailStore.Update(_paths, s => s.UserAddresses[id] = list[0]);
        var now = DateTime.UtcNow;
        // The lifetime goes in as minutes: 48 hours gives 2880.
        var link = SecurityStore.Update(_paths, data => ResetTokens.Create(data, id, hours * 60, now, true));
        // The greeting uses the given name, and falls back to the user name when that is empty.
        var values = new Dictionary<string, string>
        {
            ["user"] = name.Length > 0 ? name : userName,
            ["link"] = MailImages.InviteLink(domain, link),
            ["domain"] = domain,
            ["note"] = note,
            ["regkey"] = "Dein Benutzername: " + userName + " (Link gültig bis " + untilText + ")"
        };
        var error = await MailCenter.SendTemplateAsync(_paths, "invitation", list[0], values, _logger, true, token).ConfigureAwait(false);
        // This is logged whether or not the mail went out; the outcome of the send only decides
        // the response below.
        _logger.LogInformation("Better-Jellyfin: Konto {User} wurde mit Einladung angelegt", userName);
        return error is null ? new { ok = true, sent = 1 } : Fail("Nicht versendet: " + list[0] + " (" + error + ")");
    }
}
