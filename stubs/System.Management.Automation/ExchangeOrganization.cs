// Stand-in for an Exchange Server organisation, which is not to be had here: the accepted domains, mailboxes,
// phones and ActiveSync mailbox policies behind the Exchange cmdlets that VelnoVik sends, kept in memory for
// the life of a runspace. It is loaded from the XML file that EXCHANGE_ORGANIZATION names (unset: empty).
namespace ExchangeStandIn
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Globalization;
	using System.Linq;
	using System.Management.Automation;
	using System.Management.Automation.Runspaces;
	using System.Reflection;
	using System.Xml;
	using System.Xml.Serialization;

	public class AcceptedDomain
	{
		[XmlAttribute] public string DomainName { get; set; }
		[XmlAttribute] public string Guid { get; set; }
	}

	public class Mailbox
	{
		[XmlAttribute] public string Guid { get; set; }
		[XmlAttribute] public string DisplayName { get; set; }
		[XmlAttribute] public string PrimarySmtpAddress { get; set; }
		[XmlAttribute] public string ExchangeVersion { get; set; }
		[XmlAttribute] public bool ActiveSyncEnabled { get; set; } = true;
		/// <summary>
		/// Here null stands for the default policy, so Get-CASMailbox reports null with
		/// ActiveSyncMailboxPolicyIsDefaulted true, unlike Exchange, which reports the default
		/// policy's name.
		/// </summary>
		[XmlIgnore] public string ActiveSyncMailboxPolicy { get; set; }
		public bool ActiveSyncMailboxPolicyIsDefaulted { get { return this.ActiveSyncMailboxPolicy == null; } }
		public bool HasActiveSyncDevicePartnership { get { return this.mDevices.Count > 0; } }
		[XmlAttribute] public string[] ActiveSyncAllowedDeviceIDs { get; set; } = new string[0];
		[XmlAttribute] public string[] ActiveSyncBlockedDeviceIDs { get; set; } = new string[0];
		[XmlElement("Device")] public List<Device> mDevices = new List<Device>();
	}

	public class Device
	{
		[XmlIgnore] public string Identity { get; set; }
		[XmlAttribute] public string DeviceID { get; set; }
		[XmlAttribute] public string DeviceModel { get; set; }
		[XmlAttribute] public string DeviceImei { get; set; }
		[XmlAttribute] public string DeviceFriendlyName { get; set; }
		[XmlAttribute] public string DeviceOS { get; set; }
		[XmlAttribute] public string DeviceOSLanguage { get; set; }
		[XmlAttribute] public string DevicePhoneNumber { get; set; }
		[XmlAttribute] public string DeviceActiveSyncVersion { get; set; }
		[XmlAttribute] public string Status { get; set; }
		[XmlAttribute] public string DevicePolicyApplied { get; set; }
		[XmlAttribute] public string DevicePolicyApplicationStatus { get; set; }
		[XmlAttribute] public bool IsRemoteWipeSupported { get; set; }
		[XmlAttribute] public DateTime FirstSyncTime { get; set; }
		[XmlAttribute] public DateTime LastPolicyUpdateTime { get; set; }
		[XmlAttribute] public DateTime LastSuccessSync { get; set; }
		[XmlAttribute] public DateTime DeviceWipeSentTime { get; set; }
		[XmlAttribute] public DateTime DeviceWipeRequestTime { get; set; }
		[XmlAttribute] public DateTime DeviceWipeAckTime { get; set; }
	}

	public class ManagementObjectNotFoundException : Exception
	{
		public ManagementObjectNotFoundException(string aMessage) : base(aMessage)
		{
		}
	}

	public class ADObjectAlreadyExistsException : Exception
	{
		public ADObjectAlreadyExistsException(string aMessage) : base(aMessage)
		{
		}
	}

	[XmlRoot("Organization")]
	public class ExchangeOrganization
	{
		internal const string KSnapIn = "Microsoft.Exchange.Management.PowerShell.Admin";
		private static readonly string[] KTimeSpans = { "DevicePolicyRefreshInterval", "MaxInactivityTimeDeviceLock", "DevicePasswordExpiration" };

		[XmlElement("AcceptedDomain")] public List<AcceptedDomain> mAcceptedDomains = new List<AcceptedDomain>();
		[XmlElement("Mailbox")] public List<Mailbox> mMailboxes = new List<Mailbox>();
		private List<Dictionary<string, object>> mPolicies = new List<Dictionary<string, object>>();
		private bool mIsRemote = false;
		private bool mViewEntireForest = false;

		internal static ExchangeOrganization Load(bool aIsRemote)
		{
			ExchangeOrganization organization = new ExchangeOrganization();
			string path = Environment.GetEnvironmentVariable("EXCHANGE_ORGANIZATION");
			if (!String.IsNullOrEmpty(path))
			{
				using (XmlReader reader = XmlReader.Create(path))
				{
					organization = (ExchangeOrganization)new XmlSerializer(typeof(ExchangeOrganization)).Deserialize(reader);
				}
			}
			organization.mIsRemote = aIsRemote;
			foreach (Mailbox mailbox in organization.mMailboxes)
			{
				foreach (Device device in mailbox.mDevices)
				{
					device.Identity = mailbox.PrimarySmtpAddress + "\\ExchangeActiveSyncDevices\\" + device.DeviceID;
				}
			}
			return organization;
		}

		internal void Register(IDictionary<string, CommandBody> aCommands)
		{
			aCommands["Get-AcceptedDomain"] = (p, i, s) => this.mAcceptedDomains.Select(ToPSObject);
			aCommands["Set-AdServerSettings"] = this.SetAdServerSettings;
			aCommands["Get-CASMailbox"] = (p, i, s) => this.Find(this.Mailboxes, p, "Identity", s).Select(ToPSObject);
			aCommands["Set-CASMailbox"] = this.SetCASMailbox;
			// Without -Mailbox this returns the devices of every visible mailbox, whereas
			// Exchange's Get-ActiveSyncDeviceStatistics requires -Identity or -Mailbox.
			aCommands["Get-ActiveSyncDeviceStatistics"] = (p, i, s) => this.Find(this.Mailboxes, p, "Mailbox", s)
				.SelectMany(m => m.mDevices).Select(ToPSObject);
			aCommands["Clear-ActiveSyncDevice"] = this.ClearActiveSyncDevice;
			aCommands["Remove-ActiveSyncDevice"] = this.RemoveActiveSyncDevice;
			aCommands["Get-ActiveSyncMailboxPolicy"] = (p, i, s) => this.Find(this.mPolicies, p, "Identity", s)
				.Select(policy => new PSObject(policy.Select(v => new PSPropertyInfo(v.Key, v.Value))));
			aCommands["New-ActiveSyncMailboxPolicy"] = this.NewActiveSyncMailboxPolicy;
			aCommands["Set-ActiveSyncMailboxPolicy"] = this.SetActiveSyncMailboxPolicy;
			aCommands["Remove-ActiveSyncMailboxPolicy"] = this.RemoveActiveSyncMailboxPolicy;
		}

		// until the scope is the entire forest, only the mailboxes of the first accepted domain are seen
		private IEnumerable<Mailbox> Mailboxes
		{
			get
			{
				return this.mMailboxes.Where(m => this.mViewEntireForest || (this.mAcceptedDomains.Count > 0 &&
					m.PrimarySmtpAddress.EndsWith("@" + this.mAcceptedDomains[0].DomainName, StringComparison.OrdinalIgnoreCase)));
			}
		}

		private static bool IsName(string aName, string aOther)
		{
			return String.Equals(aName, aOther, StringComparison.OrdinalIgnoreCase);
		}

		private static PSObject ToPSObject(object aItem)
		{
			return new PSObject(aItem.GetType().GetProperties().Select(p => new PSPropertyInfo(p.Name, p.GetValue(aItem, null))));
		}

		private static string[] Identities(object aItem)
		{
			Mailbox mailbox = aItem as Mailbox;
			Device device = aItem as Device;
			Dictionary<string, object> policy = aItem as Dictionary<string, object>;
			// A mailbox matches only by Guid or primary SMTP address, and a device only by its
			// full Identity. Exchange also accepts other identity forms, such as an alias or a
			// name.
			return mailbox != null ? new[] { mailbox.Guid, mailbox.PrimarySmtpAddress } : device != null ?
				new[] { device.Identity } : new[] { policy["Guid"].ToString(), (string)policy["Name"] };
		}

		// all items without the identity parameter, else those it names; none is a non-terminating error
		private List<T> Find<T>(IEnumerable<T> aItems, IDictionary<string, object> aParameters, string aName, PSDataStreams aStreams)
		{
			object identity;
			if (!aParameters.TryGetValue(aName, out identity))
			{
				return aItems.ToList();
			}
			List<T> found = aItems.Where(i => Identities(i).Contains(Convert.ToString(identity), StringComparer.OrdinalIgnoreCase)).ToList();
			if (found.Count == 0)
			{
				aStreams.Error.Add(new ErrorRecord(new ManagementObjectNotFoundException(
					"The operation couldn't be performed because object '" + identity + "' couldn't be found.")));
			}
			return found;
		}

		private IEnumerable<PSObject> SetAdServerSettings(IDictionary<string, object> aParameters, Collection<PSObject> aInput, PSDataStreams aStreams)
		{
			this.mViewEntireForest = (bool)aParameters["ViewEntireForest"];
			return aInput;
		}

		// the values are read once; a policy that matches nothing leaves every mailbox as it was
		private IEnumerable<PSObject> SetCASMailbox(IDictionary<string, object> aParameters, Collection<PSObject> aInput, PSDataStreams aStreams)
		{
			List<Mailbox> mailboxes = this.Find(this.Mailboxes, aParameters, "Identity", aStreams);
			Dictionary<string, object> values = new Dictionary<string, object>();
			foreach (KeyValuePair<string, object> parameter in aParameters.Where(p => !IsName(p.Key, "Identity")))
			{
				object value = parameter.Value;
				if (IsName(parameter.Key, "ActiveSyncMailboxPolicy"))
				{
					List<Dictionary<string, object>> policies = this.Find(this.mPolicies, aParameters, parameter.Key, aStreams);
					if (policies.Count == 0)
					{
						return aInput;
					}
					value = policies[0]["Name"];
				}
				else if (value is IEnumerable<string>)
				{
					value = ((IEnumerable<string>)value).ToArray();
				}
				values[parameter.Key] = value;
			}
			foreach (Mailbox mailbox in mailboxes)
			{
				bool isChanged = false;
				foreach (KeyValuePair<string, object> value in values)
				{
					PropertyInfo property = typeof(Mailbox).GetProperty(value.Key,
						BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
					object old = property.GetValue(mailbox, null);
					isChanged |= old is string[] ? !((string[])old).SequenceEqual((string[])value.Value) : !Object.Equals(old, value.Value);
					property.SetValue(mailbox, value.Value, null);
				}
				if (!isChanged)
				{
					aStreams.Warning.Add(new WarningRecord() { Message = "The command completed successfully but no settings of '"
						+ aParameters["Identity"] + "' have been modified." });
				}
			}
			return aInput;
		}

		// a wipe request, or with -Cancel its withdrawal
		private IEnumerable<PSObject> ClearActiveSyncDevice(IDictionary<string, object> aParameters, Collection<PSObject> aInput, PSDataStreams aStreams)
		{
			bool isCancel = aParameters.ContainsKey("Cancel") && (bool)aParameters["Cancel"];
			foreach (Device device in this.Find(this.Mailboxes.SelectMany(m => m.mDevices), aParameters, "Identity", aStreams))
			{
				// Only the status and the request time change here, while Exchange also queues the
				// wipe for the device's next sync.
				device.DeviceWipeRequestTime = isCancel ? new DateTime() : DateTime.UtcNow;
				device.Status = isCancel ? "DeviceOk" : "DeviceWipePending";
			}
			return aInput;
		}

		private IEnumerable<PSObject> RemoveActiveSyncDevice(IDictionary<string, object> aParameters, Collection<PSObject> aInput, PSDataStreams aStreams)
		{
			List<Device> found = this.Find(this.Mailboxes.SelectMany(m => m.mDevices), aParameters, "Identity", aStreams);
			foreach (Mailbox mailbox in this.mMailboxes)
			{
				mailbox.mDevices.RemoveAll(found.Contains);
			}
			return aInput;
		}

		private IEnumerable<PSObject> NewActiveSyncMailboxPolicy(IDictionary<string, object> aParameters, Collection<PSObject> aInput, PSDataStreams aStreams)
		{
			string name = (string)aParameters["Name"];
			if (this.mPolicies.Any(p => IsName((string)p["Name"], name)))
			{
				aStreams.Error.Add(new ErrorRecord(new ADObjectAlreadyExistsException("The ActiveSync mailbox policy '" + name + "' already exists.")));
			}
			else
			{
				// Only the Guid and the given parameters are stored, so
				// Get-ActiveSyncMailboxPolicy returns just those. Exchange's policy object has
				// every setting, with defaults for those not given.
				Dictionary<string, object> policy = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				policy["Guid"] = Guid.NewGuid();
				this.SetPolicyValues(policy, aParameters);
				this.mPolicies.Add(policy);
			}
			return aInput;
		}

		private IEnumerable<PSObject> SetActiveSyncMailboxPolicy(IDictionary<string, object> aParameters, Collection<PSObject> aInput, PSDataStreams aStreams)
		{
			foreach (Dictionary<string, object> policy in this.Find(this.mPolicies, aParameters, "Identity", aStreams))
			{
				object oldName = policy["Name"];
				this.SetPolicyValues(policy, aParameters);
				foreach (Mailbox mailbox in this.mMailboxes.Where(m => Object.Equals(m.ActiveSyncMailboxPolicy, oldName)))
				{
					mailbox.ActiveSyncMailboxPolicy = (string)policy["Name"];
				}
			}
			return aInput;
		}

		// the mailboxes of a removed policy fall back to the default one
		private IEnumerable<PSObject> RemoveActiveSyncMailboxPolicy(IDictionary<string, object> aParameters, Collection<PSObject> aInput, PSDataStreams aStreams)
		{
			foreach (Dictionary<string, object> policy in this.Find(this.mPolicies, aParameters, "Identity", aStreams))
			{
				this.mPolicies.Remove(policy);
				foreach (Mailbox mailbox in this.mMailboxes.Where(m => Object.Equals(m.ActiveSyncMailboxPolicy, policy["Name"])))
				{
					mailbox.ActiveSyncMailboxPolicy = null;
				}
			}
			return aInput;
		}

		// values are kept as given, but for the sizes and time spans that Exchange keeps in its own types
		private void SetPolicyValues(Dictionary<string, object> aPolicy, IDictionary<string, object> aParameters)
		{
			foreach (KeyValuePair<string, object> parameter in aParameters.Where(p => !IsName(p.Key, "Identity")))
			{
				string text = parameter.Value as string;
				object value = parameter.Value;
				if (text != null && text != "unlimited" && IsName(parameter.Key, "MaxAttachmentSize"))
				{
					value = this.FormatSize(Int64.Parse(text.Split(' ')[0], CultureInfo.InvariantCulture) * 1024);
				}
				else if (text != null && text != "unlimited" && KTimeSpans.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase))
				{
					value = TimeSpan.Parse(text, CultureInfo.InvariantCulture).ToString();
				}
				aPolicy[parameter.Key] = value;
			}
		}

		// Exchange 2010 and later: "1.5 MB (1,572,864 bytes)"; Exchange 2007: "1536KB"
		private string FormatSize(long aBytes)
		{
			string[] units = { "B", "KB", "MB", "GB", "TB" };
			int unit = 0;
			if (this.mIsRemote)
			{
				while (unit < units.Length - 1 && aBytes >= 1L << (10 * (unit + 1)))
				{
					unit++;
				}
				return String.Format(CultureInfo.InvariantCulture, "{0:0.#} {1} ({2:N0} bytes)",
					(double)aBytes / (1L << (10 * unit)), units[unit], aBytes);
			}
			while (unit < units.Length - 1 && aBytes % (1L << (10 * (unit + 1))) == 0)
			{
				unit++;
			}
			return String.Format(CultureInfo.InvariantCulture, "{0}{1}", aBytes >> (10 * unit), units[unit]);
		}
	}
}
