/*
 * Describes a resource type backed by model T and routes its create, update and delete calls. The
 * constructor fills shared metadata: a lowercase name and fixed role permissions. Derived classes
 * add form fields through AddField. Insert, update and delete each open a DI scope. When Type is
 * Script they write through the configuration service with the caller's identity; otherwise they
 * go to IDatabase. Prune turns a model into a dictionary keyed by the registered field names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PowerShellUniversal;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Extensibility;

public abstract class ResourceFeature<T> : IResourceFeature where T : class, IModel
{
    public abstract ResourceType Type { get; }
    public Type ClassType
    {
        get => typeof(T);
    }
    
    public ResourceProperties Properties { get; } = new ResourceProperties();

    public ResourceFeature()
    {
        // For T named Widget the resource name is widget.
        Properties.Name = typeof(T).Name.ToLower();
        // Administrator and Operator get every permission, Executor gets view and execute, and
        // Reader gets view only.
        Properties.AccessControls.Add(new AccessControl()
        {
            Role = "Administrator",
            Type = AccessControlType.View | AccessControlType.Execute | AccessControlType.Create | AccessControlType.Edit | AccessControlType.Delete
        });
        Properties.AccessControls.Add(new AccessControl()
        {
            Role = "Operator",
            Type = AccessControlType.View | AccessControlType.Execute | AccessControlType.Create | AccessControlType.Edit | AccessControlType.Delete
        });
        Properties.AccessControls.Add(new AccessControl()
        {
            Role = "Executor",
            Type = AccessControlType.View | AccessControlType.Execute
        });
        Properties.AccessControls.Add(new AccessControl()
        {
            Role = "Reader",
            Type = AccessControlType.View
        });
    }

    protected void AddField<TProp>(System.Linq.Expressions.Expression<Func<T, TProp>> expression, ResourceField options)
    {
        // The expression must be a plain property access such as x => x.Name; anything else fails
        // these casts.
        var member = (System.Linq.Expressions.MemberExpression)expression.Body;
        var prop = (System.Reflection.PropertyInfo)member.Member;
        // Only the first letter is lower-cased: DisplayName becomes displayName, which is the key
        // Prune later emits.
        options.Name = string.Concat(prop.Name[0].ToString().ToLower(), prop.Name.AsSpan(1));

        var type = ResourceFieldType.Input;
        // Only an exact DateTime maps to Date; other non-enum types stay Input.
        if (prop.PropertyType == typeof(DateTime))
        {
            type = ResourceFieldType.Date;
        }
        else if (prop.PropertyType.IsEnum)
        {
            type = ResourceFieldType.Enum;
            // Values the caller already put in EnumValues keep their labels; only missing ones are
            // filled from the enum names, keyed by their numeric value.
            foreach(var item in Enum.GetValues(prop.PropertyType))
            {
                if(options.EnumValues.ContainsKey(Convert.ToInt32(item)) == false)
                {
                    options.EnumValues.Add(Convert.ToInt32(item), item.ToString());
                }
            }
        }

        options.Type = type;
        Properties.Fields.Add(options);
    }
    
    public virtual IConfigurationScript GetScript(IServiceProvider serviceProvider)
    {
        throw new NotImplementedException();
    }

    public IModel Deserialize(string json)
    {
        return JsonConvert.DeserializeObject<T>(json);
    }

    public IEnumerable<IModel> Get(IServiceProvider serviceProvider)
    {
        using (var scope = serviceProvider.CreateScope())
        {
            var db = scope.ServiceProvider.GetService<IDatabase>();
            return db.Get<T>().Cast<IModel>();
        }
    }

    public Dictionary<string, object> Prune(IModel model)
    {
        // id is always emitted, read straight from the model.
        var data = new Dictionary<string, object>()
        {
            { "id", model.Id }
        };

        foreach(var field in Properties.Fields)
        {
            // A registered id field is skipped so the key is not added twice, which Dictionary.Add
            // would reject.
            if(field.Name.Equals("id", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Fields with no matching property on T are left out of the result.
            var prop = typeof(T).GetProperties().FirstOrDefault(p => p.Name.EqualsIgnoreCase(field.Name));
            if(prop != null)
            {
                data.Add(field.Name, prop.GetValue(model));
            }
            
        }

        return data;
    }

    public async Task<IModel> InsertAsync(IServiceProvider serviceProvider, IModel resource)
    {
        using(var scope = serviceProvider.CreateScope())
        {
            var db = scope.ServiceProvider.GetService<IDatabase>();
            var configService = scope.ServiceProvider.GetService<IUniversalConfigurationService>();
            var identityService = scope.ServiceProvider.GetService<IIdentityService>();
            
            if(this.Type == ResourceType.Script)
            {
                // Script resources are written to configuration and synced under the current
                // identity instead of being stored in the database.
                await configService.WriteAndSyncAsync<T>(resource as T, await identityService.GetIdentityAsync());
            }
            else
            {
                db.Insert(resource);
            }
            
            return resource;
        }
    }

    public async Task<IModel> UpdateAsync(IServiceProvider serviceProvider, IModel resource)
    {
        using(var scope = serviceProvider.CreateScope())
        {
            var db = scope.ServiceProvider.GetService<IDatabase>();
            var configService = scope.ServiceProvider.GetService<IUniversalConfigurationService>();
            var identityService = scope.ServiceProvider.GetService<IIdentityService>();
            
            if(this.Type == ResourceType.Script)
            {
                await configService.WriteAndSyncAsync<T>(resource as T, await identityService.GetIdentityAsync());
            }
            else
            {
                db.Update(resource);
            }
            
            return resource;
        }
    }

    public async Task DeleteAsync(IServiceProvider serviceProvider, IModel resource)
    {
       using(var scope = serviceProvider.CreateScope())
        {
            var db = scope.ServiceProvider.GetService<IDatabase>();
            var configService = scope.ServiceProvider.GetService<IUniversalConfigurationService>();
            var identityService = scope.ServiceProvider.GetService<IIdentityService>();
            
            if(this.Type == ResourceType.Script)
            {
                await configService.RemoveAndSyncAsync<T>(resource as T, await identityService.GetIdentityAsync());
                // Returning here skips the database delete, so a script resource is removed from
                // configuration only.
                return;
            }

            db.Delete(resource);
        } 
    }

    public ITable<T> GetTable()
    {
        // Each call returns a new MemoryTable<T>.
        return new MemoryTable<T>();
    }
}
