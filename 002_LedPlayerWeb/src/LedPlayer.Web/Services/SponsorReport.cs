/*
 * Immutable records that hold a sponsor report: individual display rows, per-media summary rows
 * and per-media-per-scene rows, gathered in one report record with its generation time and
 * optional range bounds.
 */
using System;
using System.Collections.Generic;
using LedPlayer.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services;

/// <summary>
/// A single display of a media item on the player, as listed in the sponsor report.
/// </summary>
public record MediaDisplayRow(
    int MediaId,
    string Media,
    int SceneId,
    string Scene,
    string Playlist,
    string Kind,
    int Repetitions,
    DateTimeOffset TimestampUtc,
    double DurationSec
);

public record MediaSummaryRow(
    int MediaId,
    string Media,
    string Kind,
    int Plays,
    int Reps,
    double TotalSec,
    double ExposureSec,
    double AvgDurSec
);

public record MediaSceneRow(
    int MediaId,
    int SceneId,
    string Scene,
    int Reps,
    int Plays,
    double TotalSec,
    double ExposureSec
);

/// <summary>
/// FromUtc and ToUtc are nullable, so a report may have either bound or neither.
/// </summary>
public record SponsorReport(
    DateTimeOffset GeneratedAtUtc,
    string Range,
    DateTimeOffset? FromUtc,
    DateTimeOffset? ToUtc,
    IReadOnlyList<MediaDisplayRow> Rows,
    IReadOnlyList<MediaSummaryRow> Summary,
    IReadOnlyList<MediaSceneRow> ByScene
)
{
    /// <summary>
    /// Counts display rows, not the sum of their Repetitions values.
    /// </summary>
    public int TotalDisplays => Rows.Count;
}
