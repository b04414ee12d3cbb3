/*
 * Plain holder of case-insensitive sets of parameter and invocation variable names, plus a
 * settable baseline working directory.
 */
using System;
using System.Collections.Generic;

namespace UniversalAutomation.Host
{
    public sealed class PersistentRunspaceInvocationState
    {
        public HashSet<string> ParameterNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> InvocationVariableNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public string BaselineWorkingDirectory { get; set; }
    }
}
