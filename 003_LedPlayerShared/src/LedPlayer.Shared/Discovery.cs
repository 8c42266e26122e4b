/*
 * Declares the record describing a discovered server: base URL, name, version and display count.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace LedPlayer.Shared;

public record DiscoveredServer(string BaseUrl, string ServerName, string Version, int Displays);
