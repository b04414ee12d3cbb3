/*
 * Builds a PublishedFolder that maps a request path to a local path, with optional authentication,
 * roles, default documents and impersonation. When Configuration is false, the folder is created
 * through the model service and the returned instance is written. Otherwise the unsaved object is
 * written as built.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Cmdlets
{
    [Cmdlet(VerbsCommon.New, "PSUPublishedFolder")]
    public class NewPublishedFolderCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string RequestPath { get; set; }

        [Parameter(Mandatory = true)]
        public string Path { get; set; }

        [Parameter]
        public SwitchParameter Authentication { get; set; }

        [Parameter]
        public string[] Role { get; set; }

        [Parameter]
        public string[] DefaultDocument { get; set; }

        [Parameter]
        public SwitchParameter Impersonation { get; set; }

        [Parameter]
        public string Name { get; set; }

        protected override void EndProcessing()
        {
            if (Name == null)
            {
                var random = new Random();
                // Random.Next(1, 1000) yields 1 to 999, giving names like PublishedFolder42, so a
                // generated name is one of only 999 values.
                Name = $"PublishedFolder{random.Next(1, 1000)}";
            }

            var publishedFolder = new PublishedFolder()
            {
                Authentication = Authentication,
                Path = Path?.Replace('\\', System.IO.Path.DirectorySeparatorChar),
                RequestPath = RequestPath,
                Role = Role,
                DefaultDocument = DefaultDocument,
                Impersonation = Impersonation,
                ReadOnly = InReadonlyRegion,
                Name = Name
            };

            if (!Configuration)
            {
                publishedFolder = GetService<IModelService<PublishedFolder>>().CreateAsync(publishedFolder).ToResult();
            }

            WriteObject(publishedFolder);
        }

    }
}
