// Stand-in for the Windows PowerShell 5 SDK (System.Management.Automation), which is not to be had here:
// a pipeline of commands, each one's output the next one's input, with only the members that VelnoVik calls.
namespace System.Management.Automation
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Management.Automation.Runspaces;

	public sealed class PowerShell : IDisposable
	{
		private List<KeyValuePair<string, Dictionary<string, object>>> mCommands = new List<KeyValuePair<string, Dictionary<string, object>>>();
		private string mScript = null;

		public Runspace Runspace { get; set; }

		public PSDataStreams Streams { get; } = new PSDataStreams();

		public static PowerShell Create()
		{
			return new PowerShell();
		}

		public PowerShell AddCommand(string aCommand)
		{
			this.mCommands.Add(new KeyValuePair<string, Dictionary<string, object>>(aCommand,
				new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)));
			return this;
		}

		public PowerShell AddParameter(string aName, object aValue)
		{
			this.mCommands[this.mCommands.Count - 1].Value[aName] = aValue;
			return this;
		}

		public PowerShell AddParameter(string aName)
		{
			return this.AddParameter(aName, true);
		}

		public PowerShell AddScript(string aScript)
		{
			this.mScript = aScript;
			return this;
		}

		public Collection<PSObject> Invoke()
		{
			if (this.mScript != null)
			{
				throw new NotSupportedException("The PowerShell stand-in does not run scripts: " + this.mScript);
			}
			// without a runspace of its own, a command runs in a new local one
			Runspace runspace = this.Runspace ?? new Runspace(false, false);
			Collection<PSObject> pipe = new Collection<PSObject>();
			foreach (KeyValuePair<string, Dictionary<string, object>> command in this.mCommands)
			{
				CommandBody body;
				if (!runspace.mCommands.TryGetValue(command.Key, out body))
				{
					// An unknown command throws InvalidOperationException here, while the public
					// PowerShell class throws CommandNotFoundException.
					throw new InvalidOperationException("The term '" + command.Key +
						"' is not recognized as the name of a cmdlet, function, script file, or operable program.");
				}
				// Each command here runs to completion before the next one starts, whereas a real
				// PowerShell pipeline passes objects on one at a time.
				pipe = new Collection<PSObject>(body(command.Value, pipe, this.Streams).ToList());
			}
			return pipe;
		}

		/// <summary>
		/// Does nothing here, while the public class releases the pipeline's resources.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public sealed class PSDataStreams
	{
		public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
		public Collection<WarningRecord> Warning { get; } = new Collection<WarningRecord>();
		public Collection<VerboseRecord> Verbose { get; } = new Collection<VerboseRecord>();
		public Collection<DebugRecord> Debug { get; } = new Collection<DebugRecord>();
		public Collection<ProgressRecord> Progress { get; } = new Collection<ProgressRecord>();
	}

	public class ErrorRecord
	{
		// a command's non-terminating error: its reason is the exception's type name
		internal ErrorRecord(Exception aException)
		{
			this.Exception = aException;
			this.CategoryInfo = new ErrorCategoryInfo() { Reason = aException.GetType().Name };
		}

		public Exception Exception { get; private set; }
		public ErrorCategoryInfo CategoryInfo { get; private set; }
	}

	public class ErrorCategoryInfo
	{
		public string Reason { get; internal set; }
	}

	public abstract class InformationalRecord
	{
		public string Message { get; internal set; }
	}

	public class WarningRecord : InformationalRecord
	{
	}

	public class VerboseRecord : InformationalRecord
	{
	}

	public class DebugRecord : InformationalRecord
	{
	}

	public class ProgressRecord
	{
		public string CurrentOperation { get; set; }
		public string StatusDescription { get; set; }
	}

	public class PSObject
	{
		private List<PSPropertyInfo> mProperties;

		/// <summary>
		/// Here a PSObject is only a list of name and value pairs with an internal constructor,
		/// while the public PSObject wraps a base object and has public constructors.
		/// </summary>
		internal PSObject(IEnumerable<PSPropertyInfo> aProperties)
		{
			this.mProperties = aProperties.ToList();
		}

		public ReadOnlyPSMemberInfoCollection<PSPropertyInfo> Properties
		{
			get { return new ReadOnlyPSMemberInfoCollection<PSPropertyInfo>(this.mProperties); }
		}
	}

	public class PSPropertyInfo
	{
		internal PSPropertyInfo(string aName, object aValue)
		{
			this.Name = aName;
			this.Value = aValue;
		}

		public string Name { get; private set; }
		public object Value { get; private set; }
	}

	public class ReadOnlyPSMemberInfoCollection<T> : ReadOnlyCollection<T> where T : PSPropertyInfo
	{
		internal ReadOnlyPSMemberInfoCollection(IList<T> aMembers) : base(aMembers)
		{
		}

		// the members of that name, whatever its case
		public ReadOnlyPSMemberInfoCollection<T> Match(string aName)
		{
			return new ReadOnlyPSMemberInfoCollection<T>(this.Where(m => String.Equals(m.Name, aName,
				StringComparison.OrdinalIgnoreCase)).ToList());
		}
	}

	public sealed class PSCredential
	{
		public static readonly PSCredential Empty = new PSCredential();
	}

	public class PSArgumentException : ArgumentException
	{
		public PSArgumentException(string aMessage) : base(aMessage)
		{
		}
	}

	public class PSSnapInException : Exception
	{
	}
}
