/*
 * Holds a configuration's JSON content together with its revision and schema version.
 */
using System.Text.Json.Nodes;

namespace EvreNix.Core.Workspace;

public sealed record ConfigSnapshot(JsonObject Content, long Revision, int SchemaVersion);
