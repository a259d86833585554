using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>
/// Ein Titel oder eine Folge am Arr-Turm, mit der Dateinummer oder den
/// Nummern des Inhalts.
/// </summary>
/// <param name="Api">Der Arr-Turm</param>
/// <param name="Title">Titel- oder Serienkennung am Turm</param>
/// <param name="Episode">Folgenkennung, nur bei Serie</param>
/// <param name="Season">Staffelnummer, nur bei Serie</param>
/// <param name="Files">Kennungen der bereits verknüpften Dateien</param>
public sealed record ReleaseTarget(ArrApi Api, int Title, int? Episode, int? Season, List<int> Files);
