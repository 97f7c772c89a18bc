/*
 * Declares an immutable positional record that holds a zip path, a backup directory and four
 * read-only lists of strings.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalleVel;

internal sealed record SettingsBackupImportResult(
    string ZipPath,
    string BackupDirectory,
    IReadOnlyList<string> BackedUp,
    IReadOnlyList<string> Restored,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string> Ignored);
