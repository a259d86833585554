/*
 * Reacts to scheduled-task completion events. When a task ended with Failed status, it passes the
 * task name and error message to MailCenter.NotifyAdmins under the adminTaskFailed template key.
 * Any other status is ignored.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Benachrichtigt Administratoren, sobald eine geplante Aufgabe fehlschlägt.
/// </summary>
public class MailOnTaskFailed : IEventConsumer<TaskCompletionEventArgs>
{
    private readonly IApplicationPaths _paths;
    private readonly IUserManager _users;
    private readonly ILogger<MailOnTaskFailed> _logger;

    /// <summary>
    /// Erzeugt den Event-Konsumenten mit seinen Abhängigkeiten.
    /// </summary>
    public MailOnTaskFailed(IApplicationPaths paths, IUserManager users, ILogger<MailOnTaskFailed> logger)
    {
        _paths = paths;
        _users = users;
        _logger = logger;
    }

    /// <summary>
    /// Meldet nur fehlgeschlagene Aufgaben.
    /// </summary>
    public Task OnEvent(TaskCompletionEventArgs eventArgs)
    {
        var result = eventArgs.Result;
        // Every status other than Failed returns at once, so no mail is sent for those
        // completions.
        if (result.Status != TaskCompletionStatus.Failed)
        {
            return Task.CompletedTask;
        }

        // A missing task name falls back to "Unbekannt" and a missing error message to an empty
        // string, so neither the subject name nor the values dictionary receives null.
        MailCenter.NotifyAdmins(_paths, _users, result.Name ?? "Unbekannt", "adminTaskFailed", new Dictionary<string, string>
        {
            ["change"] = result.ErrorMessage ?? string.Empty,
        }, _logger);
        return Task.CompletedTask;
    }
}
