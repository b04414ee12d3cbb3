using UniversalAutomation;
using System.Collections.Generic;
using PowerShellUniversal;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;
using UniversalAutomation.Services;
using System.Threading.Tasks;
using UniversalAutomation.Common.Interfaces;


namespace UniversalAutomation.Services
{
   /// <summary>
   /// Loads schedules.ps1, including each schedule's parameters so they are read along with the
   /// schedule.
   /// </summary>
   public class SchedulesConfigurationScript : ConfigurationScript<Schedule>
   {
      IJobService _jobService;

      public SchedulesConfigurationScript(IJobService jobService, IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Schedule>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
      {
         _jobService = jobService;
      }

      public override string FileName => "schedules.ps1";

      public override IEnumerable<Schedule> GetExistingItems()
      {
         return Database.Schedules.Include(m => m.Parameters).ToArray();
      }

      /// <summary>
      /// The file's parameters are matched to the stored rows by name, as ScheduleService.UpdateAsync
      /// does, so a changed value updates its row in place.
      /// </summary>
      protected override Task<bool> OnReadBeforeUpdateAsync(Schedule item, Schedule existingItem)
      {
         item.Parameters?.ForEach(p => p.Id = existingItem.Parameters?.FirstOrDefault(m => m.Name == p.Name)?.Id ?? 0);
         return base.OnReadBeforeUpdateAsync(item, existingItem);
      }

      /// <summary>
      /// Recurring jobs are removed before the base reset. Otherwise jobs would keep running for
      /// schedules that have been cleared.
      /// </summary>
      public override async Task ResetAsync()
      {
         foreach (var item in Database.Schedules.ToArray())
         {
            // The node name service maps a schedule to the same id that was used when the job was
            // scheduled.
            var nodeNameSevice = ServiceProvider.GetRequiredService<INodeNameService>();
            _jobService.RemoveRecurringJob(nodeNameSevice.GetScheduleId(item));
         }

         await base.ResetAsync();
      }

      /// <summary>
      /// The schedules of the file run on the job service, at start and after each change, as the
      /// schedule service runs the ones it creates: recurring ones are registered (paused ones
      /// removed), one-time ones queued once, and the recurring jobs of removed schedules dropped.
      /// </summary>
      protected override async Task OnReadAfterAllAsync(IEnumerable<Schedule> changedItems, SyncContext syncContext)
      {
         foreach (var schedule in GetExistingItems().Where(m => m.OneTime == null))
         {
            _jobService.ScheduleScriptJob(Database.Scripts.Where(m => m.FullPath == schedule.Script).FirstOrDefault(), schedule);
         }

         await _jobService.LoadOneTimeSchedulesAsync();
         await _jobService.RemoveOrphanedRecurringSchedulesAsync();
         await base.OnReadAfterAllAsync(changedItems, syncContext);
      }
   }
}
