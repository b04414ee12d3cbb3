/*
 * Builds an AccessControl record from the bound parameters and writes it to the pipeline. It does
 * this only inside a PSU configuration script; anywhere else it throws before any output.
 */
using System;
using System.Management.Automation;
using UniversalAutomation;
using PowerShellUniversal;

namespace Universal
{
    [Cmdlet(VerbsCommon.New, "PSUAccessControl")]
    public class NewAccessControlCommand : RemoteCommand
    {
        [Parameter(Mandatory = true)]
        public string Role { get; set; }

        /// <summary>
        /// Tag and the Object parameters belong to different parameter sets, so one call targets
        /// either a tag or a specific object, never both.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Tag")]
        public string Tag { get; set; }

        [Parameter(Mandatory = true)]
        public AccessControlType Type { get; set; }

        [Parameter(ParameterSetName = "Object")]
        public string ObjectId { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Object")]
        public AccessControlObjectType? ObjectType { get; set; }

       protected override void ProcessRecord()
       {
            // ReadOnly comes from InReadonlyRegion, which is true when the calling line sits
            // inside a PSUHeader or PSUFooter region of the running script.
            var accessControl = new AccessControl()
            {
                ObjectId = this.ObjectId,
                ObjectType = this.ObjectType,
                Role = this.Role,
                Type = this.Type,
                Tag = this.Tag,
                ReadOnly = this.InReadonlyRegion
            };

            if (!Configuration)
            {
                // Command don't work against remote servers ye.t
                throw new NotImplementedException();
            }

            WriteObject(accessControl);
        }
    }
}
