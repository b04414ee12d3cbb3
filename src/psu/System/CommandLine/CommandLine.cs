/*
 * Provides a generic command whose action builds a TOptions object from the parse result by
 * reflection. It hands that object to a TOptionsHandler created through dependency injection.
 * CommandServices.ServiceProvider must be assigned before any such command runs, since every
 * invocation resolves its handler from it.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.CommandLine;
using System.CommandLine.Help;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace System.CommandLine
{
    internal static class CommandServices
    {
        /// <summary>
        /// Stays null until startup code sets it. ActivatorUtilities uses it to supply the
        /// handler's constructor arguments.
        /// </summary>
        internal static IServiceProvider ServiceProvider { get; set; } = default!;
    }

    public class Command<TOptions, TOptionsHandler> : Command where TOptions : class, ICommandOptions, new() where TOptionsHandler : class, ICommandOptionsHandler<TOptions>
    {
        public Command(string name, string description) : base(name, description)
        {

            this.SetAction(async (parseResult, cancellationToken) =>
            {
                // Dynamically populate the options
                var options = BindOptions(parseResult);

                try
                {
                    // A new handler is created on every invocation. Only CommandException is
                    // turned into a message on standard error and exit code 1; any other exception
                    // is not handled by this action.
                    var handler = ActivatorUtilities.CreateInstance<TOptionsHandler>(CommandServices.ServiceProvider);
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

            // Get the properties of the TOptions class
            var properties = typeof(TOptions).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite)
                .ToDictionary(p => p.Name.ToLowerInvariant(), p => p);

            // Find the GetValue<T> method using reflection
            var getValueMethod = typeof(ParseResult).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "GetValue" && m.IsGenericMethod && m.GetParameters() is { Length: 1 } parameters && parameters[0].ParameterType == typeof(string));

            // If ParseResult exposes no GetValue<T>(string), every property keeps the default from
            // new TOptions().
            if (getValueMethod == null)
            {
                return options;
            }

            foreach (var option in parseResult.CommandResult.Command.Options)
            {
                // Builds the binding key: --user-name becomes username and is compared with
                // lower-cased property names. Hyphens and case therefore never matter on either
                // side.
                var optionName = option.Name.TrimStart('-').Replace("-", "").ToLowerInvariant();

                if (properties.TryGetValue(optionName, out var property))
                {
                    // Get the genericType of the option

                    var genericType = option.GetType().GetGenericArguments().FirstOrDefault();

                    // The option's type argument, such as string for Option<string>, picks which
                    // GetValue<T> to call. The property type is used only for non-generic options.
                    genericType ??= property.PropertyType;

                    // Call the GetValue<T> method dynamically
                    var optionValue = getValueMethod.MakeGenericMethod(genericType).Invoke(parseResult, [option.Name]);

                    // Set the value to the TOptions property
                    property.SetValue(options, optionValue);
                }
            }

            return options;
        }
    }

    /// <summary>
    /// Its message is shown to the user on standard error, without a stack trace, by the generic
    /// command's action, which then returns 1.
    /// </summary>
    public sealed class CommandException : InvalidOperationException
    {
        public CommandException(string message) : base(message)
        {
        }
    }
}
