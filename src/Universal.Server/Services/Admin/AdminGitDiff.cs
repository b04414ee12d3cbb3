/*
 * Maps git file states to short kind labels and builds side-by-side line diffs with DiffPlex.
 * ToRecord labels a change from its FileStatus flags, or from its ChangeType when the flags say
 * Unaltered but the type says otherwise. Build pairs the two diff panes row by row and counts
 * added and deleted lines. Cell adds word-level pieces to changed lines, and Kind supplies each
 * cell's label.
 */
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Daldevel.PowerShellUniversal.Admin.V1;
using PowerShellUniversal;
using UniversalAutomation;
using ChangeType = PowerShellUniversal.ChangeType;
using DiffChangeType = DiffPlex.DiffBuilder.Model.ChangeType;

namespace Universal.Server.Services.Admin;

internal static class AdminGitDiff
{
    /// <summary>
    /// Each group joins the index and working-directory variants, so a change staged or unstaged
    /// lands in the same bucket.
    /// </summary>
    private const FileStatus NewFlags = FileStatus.NewInIndex | FileStatus.NewInWorkdir;
    private const FileStatus DeletedFlags = FileStatus.DeletedFromIndex | FileStatus.DeletedFromWorkdir;
    private const FileStatus ModifiedFlags = FileStatus.ModifiedInIndex | FileStatus.RenamedInIndex | FileStatus.TypeChangeInIndex
        | FileStatus.ModifiedInWorkdir | FileStatus.RenamedInWorkdir | FileStatus.TypeChangeInWorkdir;
    public static string Classify(FileStatus status)
    {
        var isNew = (status & NewFlags) != 0;
        var isDeleted = (status & DeletedFlags) != 0;
        // Conflict is tested first, so it wins even when new, deleted or modified flags are also
        // set.
        if ((status & FileStatus.Conflicted) != 0)
        {
            return "conflict";
        }
        // A path both deleted and new, for example deleted from the index but present again in the
        // working directory, is reported as modified.
        if (isDeleted && isNew)
        {
            return "modified";
        }
        if (isDeleted)
        {
            return "deleted";
        }
        if (isNew)
        {
            return "added";
        }
        // Flags outside every group, including a zero status, fall through to "other".
        return (status & ModifiedFlags) != 0 ? "modified" : "other";
    }

    public static GitFileChangeRecord ToRecord(GitChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Here Kind and StatusText come from the change type, but StatusFlags still carries the
        // raw Unaltered status.
        if (change.Status == FileStatus.Unaltered && change.Type != ChangeType.Unmodified)
        {
            return new GitFileChangeRecord
            {
                Path = change.Path ?? string.Empty,
                IsDirectory = change.IsDirectory,
                Kind = Classify(change.Type),
                StatusText = change.Type.ToString(),
                StatusFlags = (int)change.Status
            };
        }
        return new GitFileChangeRecord
        {
            Path = change.Path ?? string.Empty,
            IsDirectory = change.IsDirectory,
            Kind = Classify(change.Status),
            StatusText = change.Status.ToString(),
            StatusFlags = (int)change.Status
        };
    }

    /// <summary>
    /// Renames and type changes count as modified; any other value, Unmodified included, becomes
    /// "other".
    /// </summary>
    public static string Classify(ChangeType type) => type switch
    {
        ChangeType.Conflicted => "conflict",
        ChangeType.Added => "added",
        ChangeType.Deleted => "deleted",
        ChangeType.Modified or ChangeType.Renamed or ChangeType.TypeChanged => "modified",
        _ => "other"
    };

    public static GitDiffResult Build(string? oldText, string? newText)
    {
        // Null text diffs as empty, and whitespace differences count as changes.
        var model = new SideBySideDiffBuilder(new Differ()).BuildDiffModel(
            oldText ?? string.Empty,
            newText ?? string.Empty,
            ignoreWhitespace: false);
        var result = new GitDiffResult();
        // Zip pairs each old-pane line with the new-pane line at the same index.
        foreach (var (oldLine, newLine) in model.OldText.Lines.Zip(model.NewText.Lines))
        {
            result.Rows.Add(new GitDiffRow
            {
                Old = Cell(oldLine, true),
                New = Cell(newLine, false)
            });
            // A Modified line counts on both sides, so one edited line adds 1 to Added and 1 to
            // Deleted. Padding lines have null text and are never counted.
            if (newLine.Text is not null
                && newLine.Type is DiffChangeType.Inserted or DiffChangeType.Modified)
            {
                result.Added++;
            }
            if (oldLine.Text is not null
                && oldLine.Type is DiffChangeType.Deleted or DiffChangeType.Modified)
            {
                result.Deleted++;
            }
        }

        return result;
    }

    private static GitDiffCell Cell(DiffPiece piece, bool isOld)
    {
        // A padding line has no position and is stored as 0 with empty text.
        var cell = new GitDiffCell
        {
            Position = piece.Position ?? 0,
            Kind = Kind(piece, isOld),
            Text = piece.Text ?? string.Empty
        };
        // Only modified lines get sub-pieces. Empty sub-pieces are dropped, and every piece not
        // marked Unchanged is flagged as changed.
        if (piece.Type is DiffChangeType.Modified && piece.SubPieces.Count > 0)
        {
            foreach (var sub in piece.SubPieces)
            {
                if (!string.IsNullOrEmpty(sub.Text))
                {
                    cell.Pieces.Add(new GitDiffPiece { Text = sub.Text, Changed = sub.Type != DiffChangeType.Unchanged });
                }
            }
        }

        return cell;
    }

    private static string Kind(DiffPiece piece, bool isOld)
    {
        if (piece.Text is null)
        {
            return "filler";
        }

        // A modified line is labelled by side: "del" in the old pane and "add" in the new pane.
        return piece.Type switch
        {
            DiffChangeType.Deleted => "del",
            DiffChangeType.Inserted => "add",
            DiffChangeType.Modified => isOld ? "del" : "add",
            DiffChangeType.Unchanged => "ctx",
            _ => "filler"
        };
    }
}
