using SeldeVia.Core;

namespace SeldeVia.Kits;

/// <summary>
/// What a kit reads off the disk and the version cache for one mode: installed version and place, the latest
/// known release and the archive already in Download (its path and the version in its name).
/// </summary>
public sealed record KitState(string Id, string Mode, bool Installed, string Version, string Where = "",
    string Latest = "", string Downloaded = "", string DownloadedVersion = "")
{
    /// <summary>Новее ли последняя версия установленной: null — не с чем сравнить.</summary>
    public bool? Newer => Versions.Newer(Version, Latest);

    /// <summary>В Download лежит архив, а вышла версия новее него.</summary>
    public bool DownloadDue => Downloaded.Length > 0 && Versions.Newer(DownloadedVersion, Latest) == true;

    /// <summary>Одна строка о нескольких частях сразу (агенты ИИ).</summary>
    public string Summary { get; init; } = "";

    /// <summary>Все части на последней версии: null — не с чем сравнить.</summary>
    public bool? AllCurrent { get; init; }
}
