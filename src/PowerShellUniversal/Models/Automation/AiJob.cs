/*
 * Wraps a Job as an AI agent run. Agent maps to the job's Environment, and the tool list is read
 * from a job parameter named AiTool. Every setter writes straight through to the wrapped Job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PowerShellUniversal;
using PowerShellUniversal.Components;
using PowerShellUniversal.Models;

namespace PowerShellUniversal.Models.Automation
{
    public class AiJob
    {
        public const string AiToolParameterName = "AiTool";

        private readonly Job _job;

        public AiJob(Job job)
        {
            _job = job;
        }

        public long Id { get => _job.Id; set => _job.Id = value; }
        public string Agent { get => _job.Environment ?? string.Empty; set => _job.Environment = value; }
        public IEnumerable<JobParameter> Parameters { get => _job.Parameters ?? Array.Empty<JobParameter>(); set => _job.Parameters = value; }
        public IEnumerable<string> ToolPatterns
        {
            get
            {
                // The name match ignores case, and SingleOrDefault throws if two parameters both
                // match.
                var aiToolParameter = Parameters.SingleOrDefault(parameter => string.Equals(parameter.Name, AiToolParameterName, StringComparison.OrdinalIgnoreCase));
                if (aiToolParameter != null)
                {
                    return aiToolParameter.StringArrayValue ?? throw new InvalidOperationException("The AiTool job parameter must contain an array of tool names.");
                }

                // When there is no AiTool parameter this returns null, not an empty sequence, so
                // callers must check for null.
                return null;
            }
        }
        Job Job => _job;

        /// <summary>
        /// Returns the same Job instance that was wrapped, so edits made through either reference
        /// are shared.
        /// </summary>
        public static implicit operator Job(AiJob d) => d.Job;
    }
}
