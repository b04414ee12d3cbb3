/*
 * Builds a notebook from the parameters. Unless configuration mode is set, it creates the notebook
 * on the server and writes back the server's copy. The default "Roles" set takes optional roles,
 * while the "Personal" set requires an Identity.
 */
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUNotebook", DefaultParameterSetName = "Roles"), OutputType(typeof(Notebook))]
    public class NewNotebookCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; } = null!;

        [Parameter]
        public string? Description { get; set; }

        /// <summary>
        /// Content defaults to an empty string and accepts an explicitly empty value, so a notebook
        /// can be created with no content.
        /// </summary>
        [Parameter]
        [AllowEmptyString]
        public string? Content { get; set; } = string.Empty;

        [Parameter] 
        public string[]? Tags { get; set; }

        [Parameter]
        public string? Environment { get; set; }

        [Parameter]
        public Variable? Credential { get; set; }

        [Parameter]
        public string? Computer { get; set; }        

        [Parameter(ParameterSetName = "Personal", Mandatory = true)]
        public string? Identity { get; set; }

        [Parameter(ParameterSetName = "Roles")]
        public string[]? Role { get; set; }

        protected override void ProcessRecord()
        {
            // Only the credential variable's Name is stored. ReadOnly is taken from the inherited
            // InReadonlyRegion flag.
            var notebook = new Notebook()
            {
                Name = Name,
                Description = Description,
                Content = Content,
                Tags = Tags,
                Environment = Environment,
                Credential = Credential?.Name,
                Computer = Computer,
                Identity = Identity,
                Role = Role,
                ReadOnly = InReadonlyRegion
            };

            // In configuration mode no service call is made, and the locally built notebook is
            // written as it stands. Otherwise the notebook returned by CreateAsync replaces the
            // local one.
            if (!Configuration)
            {
                var service = GetService<IModelService<Notebook>>();
                notebook = service.CreateAsync(notebook).ToResult();
            }

            WriteObject(notebook);
        }
    }
}
