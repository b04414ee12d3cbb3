/*
 * Wraps a PowerShell script block as a dashboard endpoint and registers it with the endpoint
 * service found in the calling cmdlet's session. The script is kept as text plus a weak reference,
 * so the compiled block can be collected and rebuilt on demand. Registration records session, page
 * and dashboard ids, links the endpoint under the endpoint running in the session, and captures
 * current values of session variables the script reads. For static output the script instead runs
 * once and only its JSON result is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Runtime.Serialization;
using PowerShellUniversal;
using Newtonsoft.Json;
using StackExchange.Profiling;
using Serilog;
using UniversalDashboard.Interfaces;
using UniversalDashboard.Utilities;

namespace UniversalDashboard.Models
{
	[DataContract]
    public class Endpoint : AbstractEndpoint
	{
		/// <summary>
		/// The endpoint ScriptBlock can consume a lot of memory. We keep a weak reference so it can be
		/// collected when it is not in use; it is recreated from its content when needed again.
		/// </summary>
		private WeakReference<ScriptBlock> _scriptBlockReference;

		public static Dictionary<string, string> StaticOutput { get; set; }
		public Endpoint()
		{
		}
		
		/// <summary>
		/// A null script becomes an empty string, so HasCallback is still true because an empty
		/// script block is created from it.
		/// </summary>
		public Endpoint(string scriptBlock)
		{
			if (scriptBlock == null)
			{
				scriptBlock = string.Empty;
			}

			Content = scriptBlock;
		}

		/// <summary>
		/// Only the file name of the script's source path is kept, or an empty string when the
		/// block has no file.
		/// </summary>
		public Endpoint(ScriptBlock scriptBlock)
		{
			ScriptBlock = scriptBlock;

			File = string.IsNullOrEmpty(scriptBlock.File) ? "" : System.IO.Path.GetFileName(scriptBlock.File);
		}

		/// <summary>
		/// Returns the live block while the weak target survives, otherwise parses a new block from
		/// Content on each read; setting null clears both the reference and the text.
		/// </summary>
		[DataMember(Order = 0)]
		internal ScriptBlock ScriptBlock
		{
			get
			{
				if (_scriptBlockReference != null && _scriptBlockReference.TryGetTarget(out var scriptBlock))
				{
					return scriptBlock;
				}

				if (Content != null)
				{
					return ScriptBlock.Create(Content);
				}

				return null;
			}
			set
			{
				if (value == null)
				{
					_scriptBlockReference = null;
					Content = null;
					return;
				}

				_scriptBlockReference = new WeakReference<ScriptBlock>(value);
				Content = value.ToString();
			}
		}

		internal string Content
		{
			get; set;
		}

		public string JavaScript { get; set; }

		public ScriptBlock GetScriptBlock()
		{
			return this.ScriptBlock;
		}

		public override bool HasCallback => ScriptBlock != null;

		/// <summary>
		/// Variables that are never captured from the session state
		/// </summary>
		public static string[] BuiltInVariables = new string[] { "_", "psscriptroot", "null" };

		/// <summary>
		/// Copies the other endpoint's Variables reference, so the values added here land in that
		/// same dictionary object. Unlike the other overloads it does not check for a prior
		/// registration, leaves Role untouched and always turns Websocket off.
		/// </summary>
		public void Register(string id, PSCmdlet cmdlet, Endpoint endpoint, Hashtable variables)
		{
			Variables = endpoint.Variables;
			this.Name = id;
			this.Websocket = false;

			var sessionIdVariable = cmdlet.SessionState.PSVariable.Get(Constants.SessionId);
			SessionId = sessionIdVariable?.Value as string;

			var pageIdVariable = cmdlet.SessionState.PSVariable.Get(Constants.PageId);
			PageId = pageIdVariable?.Value as string;

			var dashIdVariable = cmdlet.SessionState.PSVariable.Get("DashboardID");

			if (dashIdVariable != null)
			{
				// The cast succeeds only if DashboardID holds a boxed long.
				DashboardId = (long)dashIdVariable.Value;
			}

			foreach (var key in variables.Keys)
			{
				Variables?.Add(key.ToString(), variables[key]);
			}

			var endpointService = cmdlet.SessionState.PSVariable.Get(Constants.EndpointService)?.Value as IEndpointService;
			endpointService?.Register(this);
		}

		public void Register(string id, PSCmdlet cmdlet)
		{
			this.Register(id, null, cmdlet, null);
		}

		public void Register(string id, PSCmdlet cmdlet, bool websocket)
		{
			this.Register(id, null, cmdlet, null, websocket);
		}

		public void Register(string id, PSCmdlet cmdlet, Hashtable values)
		{
			this.Register(id, null, cmdlet, values);
		}

		public void Register(string id, string[] role, PSCmdlet cmdlet)
		{
			this.Register(id, role, cmdlet, null);
		}
		
		/// <summary>
		/// All shorter overloads end here; a null id returns without doing anything.
		/// </summary>
		public void Register(string id, string[] roles, PSCmdlet cmdlet, Hashtable values, bool websocket = false, Endpoint endpoint = null, bool staticEndpoint = false)
		{
			if (id == null)
			{
				return;
			}

			var context = new EndpointRegistrationContext
			{
				Id = id,
				Roles = roles,
				Cmdlet = cmdlet,
				Values = values,
				Websocket = websocket,
				StaticEndpoint = staticEndpoint
			};

			Register(context);
		}

		public void Register(EndpointRegistrationContext context)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			if (context.Cmdlet == null)
			{
				throw new ArgumentNullException("Cmdlet");
			}

			// A set Name marks the endpoint as registered, so a second call only writes a debug
			// message.
			if (!string.IsNullOrEmpty(this.Name))
			{
				context.Cmdlet.WriteDebug("Endpoint already registered: " + Name);
				return;
			}

			// Static path: the script runs now, its result is stored as compact JSON in
			// StaticValue and in StaticOutput under the id, and the method returns without setting
			// Name or contacting the endpoint service, so a later call runs the script again.
			if (ScriptBlock != null && context.Id != null && (context.StaticEndpoint || StaticOutput != null))
			{
				var result = ScriptBlock.InvokeReturnAsIs();
				StaticValue = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings()
				{
					ContractResolver = new CustomContractResolver()
				});
				StaticOutput?.Add(context.Id, StaticValue);
				return;
			}

			using (MiniProfiler.Current.Step("Endpoint.Register"))
			{
				this.Websocket = context.Websocket;
				this.Name = context.Id;
				this.Role = context.Roles;
				this.Variables = new Dictionary<string, object>();

				var endpointService = context.Cmdlet.SessionState.PSVariable.Get(Constants.EndpointService)?.Value as IEndpointService;

				var sessionIdVariable = context.Cmdlet.SessionState.PSVariable.Get(Constants.SessionId);
				SessionId = sessionIdVariable?.Value as string;

				var pageIdVariable = context.Cmdlet.SessionState.PSVariable.Get(Constants.PageId);
				PageId = pageIdVariable?.Value as string;

				var dashIdVariable = context.Cmdlet.SessionState.PSVariable.Get("DashboardID");

				if (dashIdVariable != null)
				{
					DashboardId = (long)dashIdVariable.Value;
				}
				
				var astVariables = new List<string>();
				
				try
				{
					var ast = ScriptBlock?.Ast;

					if (ast != null)
					{
						astVariables = GetVariablesInAst(ast).ToList();
						
						foreach (var postProcessVariable in PostProcessVariables)
						{
							astVariables.Add(postProcessVariable);
						}
					}

					// Caller-supplied values go in first, so they win over session variables of
					// the same name in the capture loop below.
					if (context.Values != null)
					{
						foreach (var key in context.Values.Keys)
						{
							Variables.Add(key.ToString(), context.Values[key]);
						}
					}
					
					// Don't set a relationship between endpoints if PSUIgnoreParent is set
					var found = context.Cmdlet.SessionState.PSVariable.Get("PSUIgnoreParent")?.Value;

					// Linking is skipped only when PSUIgnoreParent holds the boolean true; a
					// missing or non-boolean value still links.
					if (!(found is bool ignoreParent) || (ignoreParent == false))
					{
						var endpoint = context.Cmdlet.SessionState.PSVariable.Get("Endpoint")?.Value as Endpoint;
						if (endpoint != null)
						{
							var args = context.Cmdlet.SessionState.PSVariable.Get("args")?.Value as object[];

							// An Endpoint passed as the first script argument takes precedence
							// over the session's $Endpoint as the parent; endpoints named UDModal,
							// in any case, are never added as children.
							if (!Name.EqualsIgnoreCase("UDModal") && Name != null)
							{
								if (args != null && args.Length > 0 && args[0] is Endpoint parentEndpoint)
								{
									parentEndpoint.Children.Add(Name);
								}
								else
								{									
									endpoint.Children.Add(Name);
								}
							}

							// Set the Endpoint File if there is not one
							if (string.IsNullOrEmpty(this.File))
							{
								this.File = endpoint.File;
							}
						}
					}
					
					foreach (var variableName in astVariables)
					{
						// Built-in names, session variables not found, constants and read-only
						// variables are skipped; the first captured value for a name is kept, so
						// names repeated in the AST are added once.
						if (!BuiltInVariables.Any(x => x.Equals(variableName, StringComparison.OrdinalIgnoreCase)))
						{
							var variable = context.Cmdlet.SessionState.PSVariable.Get(variableName);

							if (variable != null)
							{
								context.Cmdlet.WriteDebug("Found variable in endpoint AST: " + variable.Name);

								if (!variable.Options.HasFlag(ScopedItemOptions.Constant) && !variable.Options.HasFlag(ScopedItemOptions.ReadOnly))
								{
									if (!this.Variables.ContainsKey(variable.Name))
									{
										var value = context.Cmdlet.SessionState.PSVariable.GetValue(variable.Name);
										context.Cmdlet.WriteDebug($"Setting variable {variable.Name} - {value}");
										this.Variables.Add(variable.Name, value);
									}
								}
								else
								{
									context.Cmdlet.WriteDebug($"Not setting variable {variable.Name} - {variable.Options}");
								}
							}
						}
					}
				}
				catch(Exception ex)
				{
					// Any failure here becomes a warning and registration still proceeds with
					// whatever was captured so far.
					context.Cmdlet.WriteWarning(ex.Message);
				}

				endpointService?.Register(this);
			}
		}

        /// <summary>
        /// Searches nested script blocks too and yields one name per occurrence with any scope or
        /// drive prefix kept; for example $a + $env:PATH + $a gives a, env:PATH, a.
        /// </summary>
        public static IEnumerable<string> GetVariablesInAst(Ast ast)
        {
			return ast.FindAll(x => x is VariableExpressionAst, true).Cast<VariableExpressionAst>().Select(m => m.VariablePath.ToString());
        }


        /// <summary>
        /// Two endpoints are equal when their script texts match; if obj has no script block the
        /// result is false, and such endpoints hash to 0.
        /// </summary>
        public override bool Equals(object obj)
        {
	        if (obj is Endpoint e)
	        {
		        return e.ScriptBlock?.ToString().Equals(this.ScriptBlock?.ToString()) ?? false;
	        }

	        return false;
        }

        public override int GetHashCode()
        {
	        return this.ScriptBlock?.ToString().GetHashCode() ?? 0;
        }
    }
}
