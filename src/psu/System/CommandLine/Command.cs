/*
 * Lets a command declare an options class and a handler type. When the command runs, its parsed
 * values are copied onto a new TOptions by reflection, and a TOptionsHandler is built from the
 * shared service provider. The value HandleAsync returns becomes the exit code.
 * CommandServices.ServiceProvider must be set before any such command is invoked, because building
 * the handler resolves its constructor arguments from it.
 */
using System.CommandLine.Parsing;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using ParseResult = System.CommandLine.Parsing.ParseResult;

namespace System.CommandLine
{
    internal static class CommandServices
    {
        internal static IServiceProvider ServiceProvider
        {
            get;
            set;
        } = null!;
    }

    public class Command<TOptions, TOptionsHandler> : Command where TOptions : class, ICommandOptions, new() where TOptionsHandler : class, ICommandOptionsHandler<TOptions>
    {
        public Command(string name, string description) : base(name, description)
        {

            // A CommandException is reported as its message on standard error with exit code 1;
            // any other exception is not caught here.
            this.SetAction(async (parseResult, cancellationToken) => 
            {
                var options = BindOptions(parseResult);
            
                var handler = ActivatorUtilities.CreateInstance<TOptionsHandler>(CommandServices.ServiceProvider);
            
                try
                {
                    return await handler.HandleAsync(options, cancellationToken).ConfigureAwait(false);
                }
                catch (CommandException ex)
                {
                    await Console.Error.WriteLineAsync(ex.Message).ConfigureAwait(false);
                    return 1;
                } 
            });
        }

        private static TOptions BindOptions(ParseResult parseResult)
        {
            var options = new TOptions();
            // Properties are keyed by their lowercased names, to match the option names normalized
            // below.
            var properties = typeof(TOptions).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite)
                .ToDictionary(p => p.Name.ToLowerInvariant());

            // Get the generic method once
            var getValueMethod = typeof(ParseResult).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "GetValue" && m.IsGenericMethod && m.GetParameters().Length is 1 && m.GetParameters()[0].ParameterType == typeof(string));
            
            // If no GetValue<T>(string) overload is found, every property keeps its default.
            if (getValueMethod == null)
            {
                return options;
            }

            // Only options of the command that was actually invoked are bound; a property with no
            // matching option keeps its default.
            foreach (var option in parseResult.CommandResult.Command.Options)
            {
                // For example, --key-size becomes keysize, which matches the KeySize property.
                var optionName = option.Name.TrimStart('-').Replace("-", "").ToLowerInvariant();

                if (properties.TryGetValue(optionName, out var propertyInfo))
                {
                    // For Option<int>, the generic argument int is used, and a non-generic option
                    // falls back to the property's type. The value is then fetched by the option's
                    // full name, dashes included.
                    var argumentType = option.GetType().GetGenericArguments().FirstOrDefault() ?? propertyInfo.PropertyType;
                    var result = getValueMethod.MakeGenericMethod(argumentType).Invoke(parseResult, [option.Name]);
                    
                    propertyInfo.SetValue(options, result);
                }
            }

            return options;
        }
    }

    /// <summary>
    /// Signals an error meant for the user. The command action catches it, prints only the message,
    /// and returns 1 instead of letting the exception propagate.
    /// </summary>
    public sealed class CommandException : InvalidOperationException
    {
        public CommandException(string message) : base(message)
        {
            
        }
    }
}
