using System;
using System.ComponentModel;

using Lordadex.SharedResources;

namespace Lordadex.Data.Entities;

/// <summary>
/// Level is meant to lie from 1 to 5 and starts at 3, the middle; the int itself accepts any value.
/// </summary>
public sealed class CompetenceItem
{
    [Browsable(false)]
    public Guid Id { get; set; }

    /// <summary>
    /// Category starts from a shared resource value; Skill, Keywords and Evidence start empty.
    /// </summary>
    public string Category { get; set; } = Resource1.DefaultKategori;
    public string Skill { get; set; } = string.Empty;

    /// <summary>
    /// 1 (grunnleggende) – 5 (ekspert). Du kan endre skala senere hvis du vil.
    /// </summary>
    public int Level { get; set; } = 3;

    /// <summary>
    /// Nøkkelord som vi kan bruke for matching mot stillingsannonse (tekst/eksport).
    /// </summary>
    public string Keywords { get; set; } = string.Empty;

    /// <summary>
    /// Hvor kompetansen er dokumentert.
    /// </summary>
    public string Evidence { get; set; } = string.Empty;

    [Browsable(false)]
    public DateTime CreatedAtUtc { get; set; }
    [Browsable(false)]
    public DateTime UpdatedAtUtc { get; set; }
}
