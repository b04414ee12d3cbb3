/*
 * Manages schedules across three places: the database row, the job service registration that
 * actually runs the script, and the schedules configuration file. Every write method holds a pause
 * on the configuration watcher until it returns, so the file writes inside it happen while
 * watching is paused. One-time schedules are never written to the file. Continuous and one-time
 * schedules are removed through the job service's one-time path, and recurring ones by the id the
 * node name service builds. The read methods return stored rows, and one of them also fills in the
 * next run time from the job service.
 */
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Linq;
using PowerShellUniversal.Platform;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authorization;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services
{
   [Authorize]
   [Service(typeof(IModelService<Schedule>), ServiceLifetime.Transient, false)]
   [Service(typeof(IScheduleService), ServiceLifetime.Transient, true)]
   public class ScheduleService : IScheduleService, IModelService<Schedule>
   {
      IDatabase _database;
      IJobService _jobService;
      IPowerShellSerializer _powerShellSerializer;
      INotificationService _notificationService;
      INodeNameService _nodeNameService;
      IConfigurationSystemWatcher _watcher;
      ILogger<ScheduleService> _logger;

      public ScheduleService(IDatabase database, IJobService jobService, IPowerShellSerializer powerShellSerializer, INotificationService notificationService, INodeNameService nodeNameService, IConfigurationSystemWatcher watcher, ILogger<ScheduleService> logger)
      {
         _database = database;
         _jobService = jobService;
         _powerShellSerializer = powerShellSerializer;
         _notificationService = notificationService;
         _nodeNameService = nodeNameService;
         _watcher = watcher;
         _logger = logger;
      }

      [Permission("automation.schedules", "create")]
      public async Task<Schedule> CreateAsync(ModelOperationContext<Schedule> context)
      {
         // The using declaration keeps the watcher paused until the method ends, including the
         // serialization step.
         using var scope = _watcher.Pause();
         var schedule = context.Item;

         if (schedule.OneTime != null)
         {
            // For a one-time schedule, its only run time becomes its next execution.
            schedule.NextExecution = schedule.OneTime;
         }

         // Parameters with a null value are dropped. A null list stays null.
         schedule.Parameters = schedule.Parameters?.Where(m => m.Value != null).ToList();

         schedule = await _database.InsertAsync(schedule); 

         if (context.Serialize)
         {
            if (schedule.OneTime == null)
            {
               await _powerShellSerializer.SerializeToFileAsync<Schedule, string>(m => m.Name);
            }
         }

         // Paused schedules are saved but not handed to the job service. The script is looked up
         // by its full path.
         if (!schedule.Paused)
         {
            var script = _database.Scripts.Where(m => m.FullPath == schedule.Script).FirstOrDefault();
            _jobService.ScheduleScriptJob(script, schedule);
         }
         
         return schedule;
      }

      [Permission("automation.schedules", "delete")]
      public async Task DeleteAsync(ModelOperationContext<Schedule> context)
      {
         using var scope = _watcher.Pause();
         var schedule = context.Item;

         // Without Serialize, a one-time schedule is left as it is and nothing is removed.
         if (schedule.OneTime != null && !context.Serialize)
         {
            return;
         }

         // One-time and continuous schedules come off the job service's one-time path. Only
         // continuous ones also lose their database row here.
         if (schedule.OneTime != null || schedule.Continuous)
         {
             _jobService.RemoveOneTimeSchedule(schedule);

            if (schedule.Continuous)
            {
               await _database.DeleteAsync(schedule);
            }
         }
         else
         {
            // A recurring schedule loses its row first and then its recurring job. The job is
            // found by the id the node name service derives from the schedule.
            await _database.DeleteAsync(schedule);
            _jobService.RemoveRecurringJob(_nodeNameService.GetScheduleId(schedule));
         }

         if (context.Serialize)
         {
            if (schedule.OneTime == null)
            {
               await _powerShellSerializer.SerializeToFileAsync<Schedule, string>(m => m.Name);
            }
         }
      }

      [Permission("automation.schedules", "update")]
      public async Task<Schedule> UpdateAsync(ModelOperationContext<Schedule> context)
      {
         using var scope = _watcher.Pause();
         // Matching on name or id finds the stored row even when one of the two has changed.
         var existingSchedule = _database.GetTable<Schedule>().Where(m => m.Name == context.Item.Name || m.Id == context.Item.Id).FirstOrDefault();

         if (existingSchedule != null)
         {
            // The old recurring job is removed before anything else. If the script is missing and
            // the method returns early, no job is left behind for the old definition.
            _jobService.RemoveRecurringJob(_nodeNameService.GetScheduleId(existingSchedule));
         }
         
         var schedule = context.Item;
         var scheduledScript = _database.Scripts.Where(m => m.FullPath == schedule.Script).FirstOrDefault();
         
         if (schedule.OneTime != null)
         {
            schedule.NextExecution = schedule.OneTime;
         }

         // A missing script ends the update with a warning notification. The incoming schedule is
         // returned without being saved or scheduled.
         if (scheduledScript == null)
         {
            var notification = new Notification
            {
               CreatedTime = DateTime.UtcNow,
               Description = $"Schedule failed. {schedule.Script} does not exist.",
               Title = "Script doesn't exist",
               Level = NotificationLevel.Warning 
            };
            await _notificationService.SendNotification(notification);
            return schedule;
         }
         
         schedule.Parameters = schedule.Parameters?.Where(m => m.Value != null).ToList();

         if (schedule.Parameters != null && scheduledScript.ScriptParameters != null)
         {
            // Parameters the script no longer declares are deleted. For example, if the script
            // declares only Name and the schedule carries Name and Old, then Old is deleted from
            // the database and from the list. A failed delete is logged, and that parameter stays.
            var deleteParameters = schedule.Parameters.Where(m => scheduledScript.ScriptParameters.All(p => p.Name != m.Name)).ToList();

            foreach (var parameter in deleteParameters)
            {
               try
               {
                  await _database.DeleteAsync(parameter);
                  schedule.Parameters.Remove(parameter);
               }
               catch (Exception ex)
               {
                  _logger.LogError(ex, "Failed to delete parameter {ParameterName} from schedule {ScheduleName}", parameter.Name, schedule.Name);
               }
            }
         }

         if (schedule.Parameters != null && existingSchedule != null)
         {
            var existingParameters = existingSchedule.Parameters;
            foreach (var parameter in schedule.Parameters)
            {
               // Each parameter takes the id of the stored parameter with the same name, so the
               // update rewrites those rows in place. Names the stored schedule lacks get id 0.
               parameter.Id = existingParameters.FirstOrDefault(m => m.Name == parameter.Name)?.Id ?? 0;
            }
         }

         await _database.UpdateAsync(schedule);
         
         // A paused schedule stays without a job, because its recurring job was already removed
         // above.
         if (!schedule.Paused)
         {
            _jobService.ScheduleScriptJob(scheduledScript, schedule);
         }
         
         if (context.Serialize)
         {
            // Don't serialize OneTime Schedules since they are internal
            if (schedule.OneTime == null)
            {
               await _powerShellSerializer.SerializeToFileAsync<Schedule, string>(m => m.Name);
            }
         }

         return schedule;
      }

      [Permission("automation.schedules", "read")]
      public async Task<Schedule> Get(LongRequest id)
      {
         return await _database.GetTable<Schedule>().GetAsync(id);
      }

      [Permission("automation.schedules", "read")]
      public async Task<IEnumerable<Schedule>> GetAll()
      {
         return await _database.GetTable<Schedule>().GetAsync();
      }

      /// <summary>
      /// Runs the schedule's work now, as if it were due.
      /// </summary>
      [Permission("automation.schedules", "execute")]
      public async Task TriggerAsync(LongRequest id)
      {
         // A missing schedule throws instead of triggering nothing.
         var schedule = await _database.GetTable<Schedule>().GetAsync(id) ?? throw new InvalidOperationException("Schedule not found.");
         _jobService.TriggerSchedule(schedule);
      }

      [Permission("automation.schedules", "read")]
      public async Task<IEnumerable<Schedule>> GetScheduleWithExecutionTimeAsync()
      {
         var schedules = (await GetAll()).ToList();
            
         // Each schedule's next run is asked of the job service. If that call throws, the error is
         // logged and that schedule keeps the value it was loaded with, so the others still get
         // theirs.
         schedules.ForEach(x => 
         {
            try
            {
               x.NextExecution = _jobService.GetNextExecutionTime(x);
            }
            catch (Exception ex)
            {
               _logger.LogError(ex, "Failed to get next execution time for schedule {ScheduleName}", x.Name);
            }
         });

         return schedules;
      }

   }
}
