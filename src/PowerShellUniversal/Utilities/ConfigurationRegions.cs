/*
 * Carries user-written PSUHeader and PSUFooter region blocks from a previous configuration script
 * into a regenerated one, and reports whether a line falls inside such a block. Both entry points
 * first look for either marker text without case sensitivity, and only then parse the script
 * through GetRegions. GetRegions steps through comment tokens alongside the top-level statement
 * extents and pairs #region and #endregion at the outermost level. A parse error makes GetRegions
 * return null, which Preserve passes on and IsInReadOnlyRegion treats as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Language;

namespace PowerShellUniversal.Utilities
{
    internal static class ConfigurationRegions
    {
        /// <summary>
        /// Holds the opening and closing comment tokens of one outermost region, and whether that
        /// region is the header or the footer.
        /// </summary>
        private sealed class Region
        {
            public Region(Token start, Token end, bool isHeader, bool isFooter)
            {
                Start = start;
                End = end;
                IsHeader = isHeader;
                IsFooter = isFooter;
            }

            internal Token Start { get; }
            internal Token End { get; }
            internal bool IsHeader { get; }
            internal bool IsFooter { get; }
        }
        /// <summary>
        /// Returns generated unchanged when previous has neither marker, and null when previous
        /// fails to parse; otherwise the header block goes in front and the footer block goes
        /// after, each joined with Environment.NewLine.
        /// </summary>
        internal static string Preserve(string previous, string generated)
        {
            if (!previous.AsSpan().Contains("#region PSUHeader".AsSpan(), StringComparison.OrdinalIgnoreCase) &&
                !previous.AsSpan().Contains("#region PSUFooter".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return generated;
            }

            var regions = GetRegions(previous);
            if (regions is null)
            {
                return null;
            }

            var header = regions.FirstOrDefault(region => region.IsHeader);
            var footer = regions.FirstOrDefault(region => region.IsFooter);

            if (header is not null)
            {
                // The length runs from the start of the #region token to the end of the #endregion
                // token, so both marker lines are copied; for example, a start at offset 0 and an
                // end at offset 40 copies the first 40 characters.
                generated = previous.Substring(header.Start.Extent.StartOffset, header.End.Extent.EndOffset - header.Start.Extent.StartOffset) + Environment.NewLine + generated;
            }

            if (footer is not null)
            {
                generated = generated + Environment.NewLine + previous.Substring(footer.Start.Extent.StartOffset, footer.End.Extent.EndOffset - footer.Start.Extent.StartOffset);
            }

            return generated;
        }

        internal static bool IsInReadOnlyRegion(string contents, int zeroBasedLineNumber)
        {
            if (zeroBasedLineNumber < 0 ||
                (!contents.AsSpan().Contains("#region PSUHeader".AsSpan(), StringComparison.OrdinalIgnoreCase) &&
                 !contents.AsSpan().Contains("#region PSUFooter".AsSpan(), StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var regions = GetRegions(contents);
            if (regions is null)
            {
                return false;
            }

            var lineNumber = zeroBasedLineNumber + 1;
            return regions.Any(region => (region.IsHeader || region.IsFooter) &&
                lineNumber > region.Start.Extent.StartLineNumber &&
                lineNumber < region.End.Extent.EndLineNumber);
        }

        /// <summary>
        /// Finds configuration PSUHeader and PSUFooter regions, ignoring
        /// region comments that are nested within top-level statements of the AST.
        /// </summary>
        private static List<Region> GetRegions(string contents)
        {
            // Any parse error yields null, because token offsets and statement extents could not
            // be relied on.
            var ast = Parser.ParseInput(contents, out var tokens, out var parseErrors);
            if (parseErrors.Length > 0)
            {
                return null;
            }
            // Collects the outermost statements, meaning direct children of the root other than
            // the unnamed block plus that block's own children, sorted by start offset so they can
            // be walked alongside the tokens.
            var statementExtents = ast
                .FindAll(node => (node.Parent == ast && !(node is NamedBlockAst blockAst && blockAst.Unnamed)) ||
                    (node.Parent is NamedBlockAst parentBlockAst && parentBlockAst.Unnamed && parentBlockAst.Parent == ast),
                    false)
                .Select(node => node.Extent)
                .OrderBy(extent => extent.StartOffset)
                .ToArray();

            List<Region> regions = new();
            Token currentRegionMarker = null;
            var regionCount = 0;

            // Advance through AST statements in sequence with tokens:
            // this avoids making the algorithm O(statement count * comment token count).
            var currentStatementIndex = 0;

            foreach (var token in tokens)
            {
                if (token.Kind != TokenKind.Comment)
                {
                    continue;
                }

                var tokenExtent = token.Extent;
                // Tokens arrive in offset order, so the index only moves forward past statements
                // that end at or before this comment.
                while (currentStatementIndex < statementExtents.Length && statementExtents[currentStatementIndex].EndOffset <= tokenExtent.StartOffset)
                {
                    currentStatementIndex++;
                }

                var startColumn = tokenExtent.StartColumnNumber - 1; // StartColumnNumber is 1-based
                // A comment counts only when no statement remains or the next statement starts
                // after it, meaning it is not inside a top-level statement.
                var notDeeplyNested = currentStatementIndex >= statementExtents.Length ||
                    statementExtents[currentStatementIndex].StartOffset > tokenExtent.StartOffset;
                if (!notDeeplyNested)
                {
                    continue;
                }

                // Requires only whitespace between the start of the line and the comment, using
                // the 0-based column as the count of preceding characters.
                var commentIsAlone = contents.AsSpan(tokenExtent.StartOffset - startColumn, startColumn).Trim().IsEmpty;
                if (!commentIsAlone)
                {
                    continue;
                }

                var span = tokenExtent.Text.AsSpan().TrimEnd();
                // Checking for the end of the text or whitespace after the seven characters keeps
                // tokens such as "#regionX" from counting as openers.
                if (span.StartsWith("#region".AsSpan(), StringComparison.OrdinalIgnoreCase) &&
                    (span.Length == 7 || char.IsWhiteSpace(span[7])))
                {
                    // Tracks nesting depth, and only the outermost #region is remembered as the
                    // marker.
                    if (regionCount++ == 0)
                    {
                        currentRegionMarker = token;
                    }
                }
                else if (currentRegionMarker is not null && regionCount > 0)
                {
                    // Only the #endregion that brings the depth back to zero closes the marker;
                    // the marker text must then equal a PSU name exactly after trimming, so other
                    // regions are dropped, and any header or footer after the first is ignored.
                    if (span.Equals("#endregion".AsSpan(), StringComparison.OrdinalIgnoreCase) && --regionCount == 0)
                    {
                        var regionSpan = currentRegionMarker.Extent.Text.AsSpan().TrimEnd();

                        if (!regions.Any(region => region.IsHeader) &&
                            regionSpan.Equals("#region PSUHeader".AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            regions.Add(new Region(currentRegionMarker, token, true, false));
                        }
                        else if (!regions.Any(region => region.IsFooter) && regionSpan.Equals("#region PSUFooter".AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            regions.Add(new Region(currentRegionMarker, token, false, true));
                        }

                        currentRegionMarker = null;
                    }
                }
            }
            return regions;
        }
    }
}
