/*
 * Rewrites the text of a PowerShell script so that dot-sourced .ps1 files that exist on disk and
 * match a script stored in the database become "Invoke-UAScript -Id n" calls. Replace searches the
 * syntax tree three times for differently written dot-source commands. FindReplacements turns each
 * candidate into a path with ExpandFilePath, then into a command with ResolveDotSourcedFileName,
 * and collects the results in one map from command node to new text. That map is then spliced into
 * the script text from left to right. Here root is the path of the script being rewritten, either
 * absolute or relative to the repository base path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using Microsoft.AspNetCore.Mvc;
using PowerShellUniversal;
using UniversalAutomation;
using FileInfo = System.IO.FileInfo;

namespace UniversalAutomation;

public class DotSourceReplacer : IDotSourceReplacer
{
    private readonly IDatabase database;
    private readonly IGitService gitService;

    public DotSourceReplacer(IDatabase database, IGitService gitService)
    {
        this.database = database;
        this.gitService = gitService;
    }
    public string Replace(string root, Ast ast)
    {
        // Keyed by the command node; Dictionary.Add throws if a later pass finds a node that an
        // earlier pass already recorded.
        var replacements = new Dictionary<Ast, string>();

        // Matches commands with any bare-word argument, such as .\Test2.ps1, that starts with a
        // dot and ends in .ps1. Unlike the next two passes, this one does not check the invocation
        // operator, so `& .\Test2.ps1` or a direct `.\Test2.ps1` call also qualifies.
        var bareWordDotSourced = ast.FindAll(m => m is CommandAst, true)
            .Cast<CommandAst>()
            .Where(x => x.CommandElements.OfType<StringConstantExpressionAst>().Any(m => m.StringConstantType == StringConstantType.BareWord && m.Value.StartsWith(".") && m.Value.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)));

        FindReplacements(root, bareWordDotSourced, replacements);

        // Matches `. "..."` commands whose expandable double-quoted string ends in .ps1, typically
        // `. "$PSScriptRoot\Helper.ps1"`.
        var doubleQuoteDotSourced = ast.FindAll(m => m is CommandAst, true)
            .Cast<CommandAst>()
            .Where(x => x.InvocationOperator == TokenKind.Dot && x.CommandElements.OfType<ExpandableStringExpressionAst>().Any(m =>  m.StringConstantType == StringConstantType.DoubleQuoted && m.Value.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)));
        
        FindReplacements(root, doubleQuoteDotSourced, replacements);

        // Matches `. '...'`, or `. "..."` with no variables inside, because such strings parse as
        // constants rather than expandable strings.
        var dotSourceWithVariable = ast.FindAll(m => m is CommandAst, true)
            .Cast<CommandAst>()
            .Where(x => x.InvocationOperator == TokenKind.Dot && x.CommandElements.OfType<StringConstantExpressionAst>().Any(m => (m.StringConstantType == StringConstantType.DoubleQuoted || m.StringConstantType == StringConstantType.SingleQuoted ) && m.Value.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)));
        
        FindReplacements(root, dotSourceWithVariable, replacements);

        // offset is how far the text has shifted from the original extents after earlier splices,
        // and sorting by start offset is what keeps that running total valid. For example,
        // replacing a 9-character command at 0 with the 21-character "Invoke-UAScript -Id 5" sets
        // offset to 12, so a command originally at 20 is spliced at 32.
        var offset = 0;
        
        var output = ast.ToString();

        foreach (var item in replacements.OrderBy(m => m.Key.Extent.StartOffset))
        {
            var start = item.Key.Extent.StartOffset + offset;
            var end = item.Key.Extent.EndOffset + offset;

            // Remove the dot sourced string
            output = output.Remove(start, end - start);

            // Insert the new string
            output = output.Insert(start, item.Value);

            // Keep the offset in sync if the replacement is different length than the original
            offset += item.Value.Length - (end - start);
        }

        return output;
    }

    /// <summary>
    /// Handles any of the three candidate sets despite the parameter name; commands whose path
    /// cannot be expanded or resolved are skipped.
    /// </summary>
    private void FindReplacements(string root, IEnumerable<CommandAst> bareWordDotSourced, Dictionary<Ast, string> replacements)
    {
        foreach (var ast in bareWordDotSourced)
            {
                var fileName = ExpandFilePath(root, ast);

                if (ResolveDotSourcedFileName(root, fileName, out var invokeJobCommand))
                {
                    replacements.Add(ast, invokeJobCommand);
                }
            }
    }
    
    /// <summary>
    /// Returns false with a null command when there is no file name, when root has no directory,
    /// when the file does not exist, or when no stored script has the same repository-relative
    /// path.
    /// </summary>
    private bool ResolveDotSourcedFileName(string root, string fileName, out string invokeJobCommand)
    {
        if (fileName is null)
        {
            invokeJobCommand = null;
            return false;
        }

        // A relative root is joined to the repository base path, so the dot-sourced file resolves
        // against the calling script's folder.
        if (!Path.IsPathRooted(root))
        {
            root = Path.Combine(gitService.RepositoryBasePath, root);
        }
        
        // If fileName is already absolute, as after $PSScriptRoot expansion, Path.Combine below
        // returns it unchanged and the script's folder is not used.
        var fileInfo = new FileInfo(root);
        var directoryName = fileInfo.DirectoryName;

        if (string.IsNullOrEmpty(directoryName))
        {
            invokeJobCommand = null;
            return false;
        }
        
        // Resolve . and .. segments of the file name against the script's folder
        var scriptPath = Path.GetFullPath(Path.Combine(directoryName, fileName));
        
        // Resolve the .\Test2.ps1 to the proper path, make sure it exists
        if (!File.Exists(scriptPath))
        {
            invokeJobCommand = null;
            return false;
        }

        // Strips the base path and any leading dots and slashes, lowercasing both sides, to get
        // the form compared with stored paths; with base C:\repo, C:\repo\Scripts\Test2.ps1
        // becomes scripts\test2.ps1.
        var dotSourcedPath = scriptPath.ToLower().Replace(gitService.RepositoryBasePath.ToLower(), string.Empty).TrimStart('.','\\','/');
        
        var testScript = database.Scripts.Where(x => x.FullPath.ToLower() == dotSourcedPath).FirstOrDefault();

        if (testScript == null)
        {
            invokeJobCommand = null;
            return false;
        }

        invokeJobCommand = $"Invoke-UAScript -Id {testScript.Id}";
        return true;
    }
    
    /// <summary>
    /// GetCommandName yields the text of a constant first element, such as .\Test2.ps1 in `.
    /// .\Test2.ps1`. When the command starts with an expandable string or a parenthesised
    /// Join-Path, it is null, and that element is passed to the Ast overload instead.
    /// </summary>
    private static string ExpandFilePath(string root, CommandAst commandAst)
    {
        var fileInfo = new FileInfo(root);
        var commandName = commandAst.GetCommandName();
        
        if (string.IsNullOrEmpty(commandName)) 
        {
            if (commandAst.CommandElements.FirstOrDefault(m => m is ExpandableStringExpressionAst) is ExpandableStringExpressionAst expandableStringExpressionAst)
            {
                return ExpandFilePath(root, expandableStringExpressionAst);
            }
            
            if (commandAst.CommandElements.FirstOrDefault(m => m is ParenExpressionAst) is ParenExpressionAst parenExpressionAst)
            {
                // handle Join-Path weird parsing...
                if (parenExpressionAst.Pipeline is PipelineAst pipelineAst)
                {
                    return ExpandFilePath(root, pipelineAst);
                }
            }
        }

        return commandName;
    }
    
    /// <summary>
    /// Resolves the file path referenced by a dot sourced expression.
    /// </summary>
    private static string ExpandFilePath(string root, Ast expression)
    {
        // Only three shapes give a path: a string constant, an expandable string containing
        // $PSScriptRoot, and a Join-Path pipeline; anything else returns null.
        if (expression is null)
        {
            return null;
        }
        
        var fileInfo = new FileInfo(root);
        
        if (expression is StringConstantExpressionAst stringConstantExpressionAst)
        {
            return stringConstantExpressionAst.Value;
        }

        // The whole string is lowercased before $PSScriptRoot is replaced, so only the inserted
        // folder keeps its case: "$PSScriptRoot\Lib\A.ps1" with root C:\Repo\Main.ps1 gives
        // C:\Repo\lib\a.ps1. Other variables in the string stay as literal text.
        if (expression is ExpandableStringExpressionAst expandableStringExpressionAst && expandableStringExpressionAst.Value.ToLower().Contains("$psscriptroot"))
        {
            return expandableStringExpressionAst.Value.ToLower().Replace("$psscriptroot", fileInfo.DirectoryName);
        }
        
        // re-write using Join-Path
        if (expression is PipelineAst pipeline)
        {
            if (pipeline.PipelineElements.FirstOrDefault() is CommandAst firstCommand)
            {
                if (firstCommand.CommandElements.FirstOrDefault() is StringConstantExpressionAst fcString && fcString.Value.Equals("Join-Path", StringComparison.OrdinalIgnoreCase))
                {
                    var commandElements = firstCommand.CommandElements.ToList();

                    // Try to find indexes of specific parameters
                    var pathIndex = commandElements.FindIndex(m => m.ToString().Equals("-path", StringComparison.OrdinalIgnoreCase));
                    var childPathIndex = commandElements.FindIndex(m => m.ToString().Equals("-childpath", StringComparison.OrdinalIgnoreCase));
                    
                    CommandElementAst pathExpression, childPathExpression;
                
                    // If -Path or -ChildPath parameters are specified, use their positions to get the respective expressions
                    if (pathIndex != -1 && childPathIndex != -1)
                    {
                        // Named form, e.g. `Join-Path -Path $PSScriptRoot -ChildPath 'a.ps1'`: the
                        // element right after each flag is its value. Flags match only by full
                        // name, and if only one of them is present the positional branch is used.
                        pathExpression = commandElements[pathIndex + 1];
                        childPathExpression = commandElements[childPathIndex + 1];
                    }
                    else
                    {
                        // Place checks that fail when the PowerShell syntax is kooky yet still valid
                        // Join-Path ($PSScriptRoot) -child 'Helpers\PowerShellUniversal.Helpers.psm1'
                        pathExpression = commandElements.Skip(1).FirstOrDefault(); // Skip the first command itself
                        // Positional form takes the second and third elements; a command with
                        // fewer than three elements returns null.
                        if (pathExpression is null)
                        {
                            return null;
                        }
                        
                        childPathExpression = commandElements.Skip(2).FirstOrDefault();
                        if (childPathExpression is null)
                        {
                            return null;
                        }
                    }
                
                    // Replace $PSScriptRoot in pathExpression with root path and combine
                    var path = pathExpression.ToString().Trim('(', ')');
                    // Parentheses are trimmed so that ($PSScriptRoot) also counts; any other path
                    // text, such as a different variable, is used literally.
                    if (path.Equals("$PSScriptRoot", StringComparison.OrdinalIgnoreCase))
                    {
                        path = fileInfo.DirectoryName;
                    }
                
                    if (string.IsNullOrEmpty(path))
                    {
                        return null;
                    }
                    
                    // Quotes and spaces are trimmed from the child; e.g. `Join-Path $PSScriptRoot
                    // 'lib\a.ps1'` with root C:\repo\Main.ps1 gives C:\repo\lib\a.ps1.
                    return Path.Combine(path, childPathExpression.ToString().Trim('\'', '"',' '));
                }
            }
        }

        return null;
    }
}
