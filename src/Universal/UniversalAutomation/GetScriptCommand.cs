/*
 * Lists scripts from the script service and narrows them by identity, folder, id, name or tag.
 * Piped identities are matched per record in ProcessRecord, while piped folders are only collected
 * there and applied together in EndProcessing, so one script list query covers all folders. Most
 * filtering runs in memory over GetAll, except the Id and Name sets, which use their own service
 * calls.
 */
using System.Collections.Generic;
  using System.Linq;
  using System.Management.Automation;
  using PowerShellUniversal;
  using PowerShellUniversal.Interfaces;
  using PowerShellUniversal.Platform;
  using Script = PowerShellUniversal.Script;
  
  namespace UniversalAutomation
  {
  
      [Cmdlet(VerbsCommon.Get, "PSUScript", DefaultParameterSetName = "All")]
      public class GetScriptCommand : GrpcCommand
      {
          [Parameter(
              Mandatory = true, 
              ParameterSetName = "Id",
              Position = 0)]
          public long Id { get; set; }
          
          [Parameter(
              Mandatory = true, 
              ParameterSetName = "Identity",
              Position = 0,
              ValueFromPipeline = true)]
          public Identity Identity { get; set; }
          
          [Parameter(
              Mandatory = true, 
              ParameterSetName = "Folder",
              Position = 0,
              ValueFromPipeline = true)]
          public Folder Folder { get; set; }
          
          [Parameter(
              Mandatory = true, 
              ParameterSetName = "Name",
              Position = 0,
              ValueFromPipeline = false)]            
          public string Name { get; set; }

          [Parameter(
              Mandatory = false,
              ParameterSetName = "ByTagObject"
          )]
          public Tag Tag { get; set; }

          /// <summary>
          /// Collects every folder piped into the command across ProcessRecord calls; EndProcessing
          /// reads it once all input has arrived.
          /// </summary>
          private readonly List<Folder> _folders = new List<Folder>();

          protected override void ProcessRecord()
          {
              if (ParameterSetName == "Identity")
              {
                  // Each piped identity triggers a full GetAll and writes the scripts whose
                  // Identity equals it, one by one.
                  GetService<IScriptService>().GetAll().ToResult().Where(m => m.Identity == Identity).ToList().ForEach(WriteObject);
              }
              else if (ParameterSetName == "Folder")
              {
                  _folders.Add(Folder);
              }
          }
          
          protected override void EndProcessing()
          {
              var service = GetService<IScriptService>();

              if (ParameterSetName == "All")
              {
                  WriteObject(service.GetAll().ToResult(), true);
              }
              else if (ParameterSetName == "Folder")
              {
                  // A script is kept when its FolderId matches the Id of any collected folder; for
                  // example folders 3 and 7 keep scripts in either folder, and an empty list keeps
                  // none.
                  WriteObject(service.GetAll().ToResult().Where(m => _folders.Any(f => m.FolderId == f.Id)), true);
              }
              else if (ParameterSetName == "Id")
              {
                  WriteObject(service.Get(Id).ToResult(), true);
              }
              else if (ParameterSetName == "Name")
              {
                  // The name lookup result is written as a single object without enumeration.
                  WriteObject(service.GetByName(Name).ToResult());
              }
              else if (ParameterSetName == "ByTagObject")
              {
                  var scripts = service.GetAll().ToResult();
                  var results = new List<Script>();
                  foreach (var script in scripts)
                  {
                      // The null-conditional check skips scripts with no Tag value instead of
                      // throwing.
                      if (script.Tag?.Contains(Tag.Name) == true)
                      {
                          results.Add(script);
                      }
                  }
                  WriteObject(results, true);
              }
          }
      }
  }
