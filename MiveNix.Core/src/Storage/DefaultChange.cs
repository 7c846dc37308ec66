/*
 * Immutable record pairing a described settings change with a delegate that applies it to
 * AppSettings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiveNix.Core.Storage;

/// <summary>
/// Apply takes the settings to change; the string fields are carried only as data.
/// </summary>
public sealed record DefaultChange(string Group, string Id, string Title,
                                   string From, string To,
                                   Action<AppSettings> Apply);
