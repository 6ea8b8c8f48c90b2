// Stand-in for the runspaces of the Windows PowerShell 5 SDK: which commands a runspace has.
// Select-Object always; the Exchange cmdlets of ExchangeOrganization in a WSMan (remote) runspace,
// and in a local one to which the Exchange 2007 snap-in was added.
namespace System.Management.Automation.Runspaces
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Management.Automation;
	using System.Management.Automation.Host;
	using ExchangeStandIn;
	using Microsoft.Win32;

	internal delegate IEnumerable<PSObject> CommandBody(IDictionary<string, object> aParameters,
		Collection<PSObject> aInput, PSDataStreams aStreams);

	public class Runspace : IDisposable
	{
		private bool mIsRemote;
		private bool mHasExchange;
		internal Dictionary<string, CommandBody> mCommands = new Dictionary<string, CommandBody>(StringComparer.OrdinalIgnoreCase);

		internal Runspace(bool aIsRemote, bool aHasExchange)
		{
			this.mIsRemote = aIsRemote;
			this.mHasExchange = aHasExchange;
			this.mCommands["Select-Object"] = SelectObject;
		}

		public void Open()
		{
			if (this.mHasExchange)
			{
				ExchangeOrganization.Load(this.mIsRemote).Register(this.mCommands);
			}
		}

		public void Dispose()
		{
			this.mCommands.Clear();
		}

		// per input object, a new object with just the named properties in that order
		private static IEnumerable<PSObject> SelectObject(IDictionary<string, object> aParameters,
			Collection<PSObject> aInput, PSDataStreams aStreams)
		{
			string[] names = (string[])aParameters["Property"];
			return aInput.Select(o => new PSObject(names.Select(n => new PSPropertyInfo(n,
				o.Properties.Match(n).Select(p => p.Value).FirstOrDefault()))));
		}
	}

	public static class RunspaceFactory
	{
		public static Runspace CreateRunspace(PSHost aHost, RunspaceConfiguration aConfiguration)
		{
			return new Runspace(false, aConfiguration.mSnapIns.Contains(ExchangeOrganization.KSnapIn));
		}

		public static Runspace CreateRunspace(PSHost aHost, WSManConnectionInfo aConnectionInfo)
		{
			return new Runspace(true, true);
		}
	}

	public class RunspaceConfiguration
	{
		internal List<string> mSnapIns = new List<string>();

		public static RunspaceConfiguration Create()
		{
			return new RunspaceConfiguration();
		}

		// only a snap-in that Windows PowerShell records as installed can be added
		public void AddPSSnapIn(string aName, out PSSnapInException aWarning)
		{
			aWarning = null;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellSnapIns\\" + aName))
			{
				if (key == null)
				{
					throw new PSArgumentException("The Windows PowerShell snap-in '" + aName + "' is not installed on this machine.");
				}
			}
			this.mSnapIns.Add(aName);
		}
	}

	public enum AuthenticationMechanism
	{
		NegotiateWithImplicitCredential,
	}

	public sealed class WSManConnectionInfo
	{
		public WSManConnectionInfo(Uri aUri, string aShellUri, PSCredential aCredential)
		{
			this.ConnectionUri = aUri;
			this.ShellUri = aShellUri;
			this.Credential = aCredential;
		}

		public Uri ConnectionUri { get; private set; }
		public string ShellUri { get; private set; }
		public PSCredential Credential { get; private set; }
		public bool SkipCACheck { get; set; }
		public bool SkipCNCheck { get; set; }
		public bool SkipRevocationCheck { get; set; }
		public AuthenticationMechanism AuthenticationMechanism { get; set; }
	}
}
