/*
 * Blocks while a job is queued, running or waiting on feedback, polling the job data service once
 * per second. Unless Silent is set, each poll answers open feedback requests by prompting the host
 * user, writes the job's new information, warning and error output, and shows its progress. After
 * the loop, any remaining output is written, and the job's first serialized pipeline output is
 * deserialized and sent down the pipeline. A positive Timeout, counted in poll cycles, ends the
 * wait with a TimeoutException.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Threading;
using PowerShellUniversal;
using Job = PowerShellUniversal.Job;
using PowerShellUniversal.Interfaces;

namespace UniversalAutomation
{
    [Cmdlet(VerbsLifecycle.Wait, "PSUJob")]
    public class WaitJobCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "ById")]
        public long JobId { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "ByRunId")]
        public Guid? JobRunId { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "ByObject", ValueFromPipeline = true)]
        public Job Job { get; set; }

        [Parameter]
        public int Timeout { get; set; }

        [Parameter]
        public SwitchParameter Silent { get; set; }

        protected override void ProcessRecord()
        {
            var dataService = GetService<IJobDataService>();

            // A piped job whose Id is 0 is identified by its RunId instead.
            if (ParameterSetName == "ByObject")
            {
                JobId = Job.Id;

                if (JobId == 0)
                {
                    JobRunId = Job.RunId;
                }
            }
            
            var request = new JobIdRequest
            {
                Id = JobId
            };
            
            // RunId is added only when known; Id stays on the request too, possibly as 0.
            if (JobRunId.HasValue)
            {
                request.RunId = JobRunId.Value;
            }
            
            // timeCount counts one-second sleeps, so Timeout is in seconds of sleep and does not
            // include time spent in service calls.
            var timeCount = 0;

            var job = dataService.GetMinimalJobAsync(request).ToResult();

            // The error names the run id when one was given, and otherwise the numeric id.
            if (job == null)
            {
                throw new Exception($"Job {JobRunId?.ToString() ?? request.Id.ToString()} not found");
            }

            // Running total of output records already written; it is copied into request.Skip so
            // each poll fetches only newer output.
            var outputCount = 0;

            // WaitingOnFeedback counts as active, so waiting continues while the job asks for input.
            while (job.Status == JobStatus.Queued || job.Status == JobStatus.Running ||
                   job.Status == JobStatus.WaitingOnFeedback)
            {
                Thread.Sleep(1000);
                timeCount++;

                // A Timeout of zero or less waits without limit. With Timeout 5, timeCount reaches
                // 6 on the sixth sleep and the exception is thrown about six seconds in.
                if (Timeout > 0)
                {
                    if (timeCount > Timeout)
                    {
                        throw new TimeoutException("Timed out waiting for the job to complete");
                    }
                }

                job = dataService.GetMinimalJobAsync(request).ToResult();

                // In silent mode no prompts, output or progress are handled, and Skip stays at 0.
                if (Silent == false)
                {
                    if (job.Status == JobStatus.WaitingOnFeedback)
                    {
                        // Only the first incomplete feedback request is answered per poll; any
                        // others are picked up on later polls.
                        var feedback = dataService.GetJobFeedback(request).ToResult().FirstOrDefault(m => m.Complete == false);

                        if (feedback != null)
                        {
                            // The host prompts with a single field labelled by the feedback
                            // message, and the text of that field's answer becomes the feedback
                            // data.
                            var result = Host.UI.Prompt(null, null, new Collection<FieldDescription>
                            {
                                new FieldDescription(feedback.Message)
                            });

                            feedback.Data = result.First().Value.ToString();
                            feedback.Complete = true;
                            dataService.UpdateJobFeedback(feedback).ToResult();
                        }
                    }

                    var outputs = dataService.GetJobOutput(request).ToResult().ToArray();
                    WriteJobOutput(outputs, job);
                    
                    // Progress appears only when the job reports a positive percentage and has
                    // both an activity and a status description.
                    if (job.PercentComplete > 0)
                    {
                        if (job.Activity != null && job.StatusDescription.IsNotNullOrEmpty())
                        {
                            WriteProgress(new ProgressRecord(0, job.Activity, job.StatusDescription)
                            {
                                PercentComplete = job.PercentComplete,
                                CurrentOperation = job.CurrentOperation,
                                SecondsRemaining = job.SecondsRemaining
                            });
                        }
                    }

                    outputCount += outputs.Length;

                    // For example, 3 records on the first poll and 2 on the second give Skip 5, so
                    // the third poll starts at the sixth record.
                    request.Skip = outputCount;
                }
            }

            // A Completed record with the same activity id 0 closes the progress bar shown during
            // polling.
            if (Silent == false)
            {
                if (job.Activity != null && job.StatusDescription.IsNotNullOrEmpty())
                {
                    WriteProgress(new ProgressRecord(0, job.Activity, job.StatusDescription)
                    {
                        RecordType = ProgressRecordType.Completed
                    });
                }
            }


            if (Silent == false)
            {
                // This fetch reuses the last Skip, so it writes only output produced after the
                // final poll.
                var jobOutput = dataService.GetJobOutput(request).ToResult().ToArray();
                WriteJobOutput(jobOutput, job);
            }
            
            // Only the first pipeline output record is used. Its Data is PowerShell CLIXML,
            // deserialized by PSSerializer and enumerated, so a collection is written item by
            // item.
            var pipelineOutput = dataService.GetJobPipelineOutput(request).ToResult().FirstOrDefault();

            if (pipelineOutput?.Data != null)
            {
                WriteObject(PSSerializer.Deserialize(pipelineOutput.Data), true);
            }
            
            if (Timeout > 0)
            {
                if (timeCount > Timeout)
                {
                    throw new TimeoutException("Timed out waiting for the job to complete");
                }
            }
        }

        /// <summary>
        /// Routes each output record to the matching PowerShell stream; output types other than
        /// information, warning and error are dropped.
        /// </summary>
        private void WriteJobOutput(JobOutput[] outputs, Job job)
        {
            foreach (var output in outputs)
            {
                // Data falls back to Message when null, although error records are built from
                // Message directly.
                output.Data ??= output.Message;

                switch (output.Type)
                {
                    case JobOutputType.Information:
                        WriteInformation(new InformationRecord(output.Data, string.Empty));
                        break;
                        
                    case JobOutputType.Warning:
                        WriteWarning(output.Data);
                        break;
                        
                    case JobOutputType.Error:
                        // The job is attached as the error's target object so callers can tell
                        // which job produced it.
                        WriteError(new ErrorRecord(new Exception(output.Message), string.Empty, ErrorCategory.NotSpecified, job));
                        break;
                }
            }
        }
    }
}
