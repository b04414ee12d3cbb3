/*
 * Reads chosen keys from the first hashtable of a module manifest, given as a path or as text,
 * without running it. Parse errors or a missing hashtable give null, keys match without case
 * sensitivity, and values come from SafeGetValue.
 */
using System;
using System.Collections;
using System.Linq;
using System.Management.Automation.Language;

namespace PowerShellUniversal.Utilities;

public static class ModuleManifestReader
{
    public static Hashtable? ReadStaticData(string path, params string[] fields) => ReadStaticData(Parser.ParseFile(path, out var tokens, out var errors), errors, fields);

    public static Hashtable? ReadStaticDataFromText(string text, params string[] fields) => ReadStaticData(Parser.ParseInput(text, out var tokens, out var errors), errors, fields);

    private static Hashtable? ReadStaticData(ScriptBlockAst ast, ParseError[] errors, string[] fields)
    {
        if (errors.Length > 0)
        {
            return null;
        }

        // Passing false keeps the search out of nested script blocks, so this is the first
        // hashtable in document order.
        var hashtableAst = ast.Find(item => item is HashtableAst, false) as HashtableAst;
        if (hashtableAst is null)
        {
            return null;
        }

        var hash = new Hashtable(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in hashtableAst.KeyValuePairs)
        {
            if (pair.Item1.SafeGetValue() is string key && fields.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                // only RootModule = ModuleToLoad is unsafe
                if (key.Equals("RootModule", StringComparison.OrdinalIgnoreCase))
                {
                    // RootModule is taken only when its value is a single bare string constant;
                    // any other expression skips the key.
                    if (pair.Item2 is PipelineAst { PipelineElements.Count: 1 } pipeline &&
                        pipeline.PipelineElements[0] is CommandExpressionAst { Expression: StringConstantExpressionAst })
                    {
                        // ModuleToLoad is static
                    }
                    else
                    {
                        continue;
                    }
                }

                try
                {
                    // Values that SafeGetValue rejects with InvalidOperationException are left
                    // out, and the other fields are still read.
                    hash[key] = pair.Item2.SafeGetValue();
                }
                catch (InvalidOperationException)
                {
                    // Ignore exceptions like "Absolute path names are not allowed. Specify a path relative to the script directory."
                }
            }
        }

        return hash;
    }
}
