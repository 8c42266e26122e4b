/*
 * Positional records that carry media, display, scene and playlist data through the web API; each
 * playlist item embeds a whole scene, which holds its own item list.
 */
using System.Collections.Generic;

namespace LedPlayer.Web.Api;

public record MediaDto(int Id, int Kind, int Width, int Height, double Duration, string? File, string? StreamUrl);
public record DisplayDto(int Id, string? Name, string? Kind, int TotalCabinets);
public record SceneItemDto(int MediaAssetId, int Order, int OffsetX, int Repetitions, bool Centerable, bool StretchVertically, bool StretchToCabinetGrid, int StretchWidthPx);
public record SceneDto(int Id, string? Name, int DurationSeconds, List<SceneItemDto> Items);
/// <summary>
/// Id is last and optional, so callers may omit it and get 0.
/// </summary>
public record PlaylistItemDto(int Order, SceneDto Scene, int Id = 0);
