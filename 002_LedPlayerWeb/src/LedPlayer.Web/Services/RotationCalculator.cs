/*
 * Declares the records a rotation calculation returns. Each participant carries a campaign's quota
 * progress, weight and slot share. The result groups these participants with the slot total, slot
 * length, cycle length, an order list and an optional warning.
 */
using LedPlayer.Domain;

namespace LedPlayer.Web.Services;

/// <summary>
/// Rotasyon hesabında bir kampanyanın payı.
/// </summary>
public record RotationParticipant(
    int CampaignId,
    string Advertiser,
    string Campaign,
    int Clips,
    double DeliveredForQuota,
    long QuotaTarget,
    QuotaKind QuotaKind,
    double ProgressPct,
    int Weight,
    int Slots);

public record RotationResult(
    int MatchId,
    int? PlaylistId,
    string PlaylistName,
    int TotalSlots,
    int SlotSeconds,
    double CycleSeconds,
    IReadOnlyList<RotationParticipant> Participants,
    IReadOnlyList<string> Order,
    string? Warning);
