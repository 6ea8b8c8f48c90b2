/*
 * Manages Exchange ActiveSync mailboxes, devices and mailbox policies through a COM-visible
 * serviced component that runs Exchange management cmdlets over one shared PowerShell runspace.
 * InitRunspace must run first. It reads the installed Exchange major and minor version from the
 * registry, opens either a local runspace with the Exchange admin snap-in (major 8) or a remote
 * WSMan runspace (other majors), and stores it in mRunspace. Each command method then builds a
 * short-lived pipeline on that runspace and invokes it. It condenses the output streams into an
 * InvokeResultInfo, and a thrown exception becomes an InvokeResultInfo with KErrCommandFailed.
 * Read results are copied into plain transfer structures, and private converters translate
 * Exchange's time-span, size and unlimited text to integers (-1 meaning unlimited) and back when
 * policies are written.
 */
namespace VelnoVik
{
	using System;
	using System.EnterpriseServices;
	using System.Runtime.InteropServices;
	using System.Management.Automation;
	using System.Management.Automation.Runspaces;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Text;
	using System.Linq;
	using Microsoft.Win32;

	/// <summary>
	/// Registered for COM with a fixed GUID and no generated class interface, so callers reach it
	/// only through ActiveSyncManagerInterface; serviced-component transaction support is disabled.
	/// </summary>
	[System.EnterpriseServices.Transaction(TransactionOption.Disabled)]
	[Guid("2CA90FC0-D2BD-47e9-9F62-8E75C211A40A")]
	[ClassInterface(ClassInterfaceType.None)]
	public class ActiveSyncManager : ServicedComponent, ActiveSyncManagerInterface
	{
		// errors
		private const string KErrSnapInIsNotInstalled = "ErrSnapInIsNotInstalled";
		/// <summary>
		/// Stored as mErrorType whenever Invoke itself throws; each command method pairs it with
		/// the exception's message in mError.
		/// </summary>
		private const string KErrCommandFailed = "KErrCommandFailed";
		/// <summary>
		/// Used when an error record has no category info, when no Exchange version is found in the
		/// registry, and for any unexpected exception during InitRunspace.
		/// </summary>
		private const string KErrUnknown = "ErrUnknown";

		// progress
		private const string KPrgCompleted = "Completed";

		// exchange versions
		private const int KExchange2007 = 8;
		/// <summary>
		/// Major versions as stored in the registry's MsiProductMajor and compared with
		/// mServerMajorVersion. Major 8 selects the local snap-in path and the suffix size format;
		/// 14 and up use the parenthesised byte size format; 15 and up use the IsDefault parameter
		/// name.
		/// </summary>
		private const int KExchange2010 = 14;
		private const int KExchange2013 = 15;

		/// <summary>
		/// Exchange's textual no-limit marker; it is matched case-insensitively when parsing and
		/// written whenever an integer equals KUncheckedValue.
		/// </summary>
		private const string KUnlimitedValue = "unlimited";
		/// <summary>
		/// The -1 sentinel stands for unlimited or unset in every integer the converters produce,
		/// so a genuine value of -1 cannot be represented.
		/// </summary>
		private const int KUncheckedValue = -1;

		/// <summary>
		/// Shared by every pipeline built in this class; null until InitRunspace creates it and
		/// again after CloseRunspace.
		/// </summary>
		private Runspace mRunspace = null;
		private bool mIsInitialized = false;
		/// <summary>
		/// Backing fields for the ExitCode and ShouldExit properties; nothing in this class reads
		/// or changes them itself.
		/// </summary>
		private int exitCode = 0;
		private bool shouldExit = false;
		/// <summary>
		/// Filled by GetServerVersionFromRegistry. Until then -1 matches none of the version
		/// constants, so version-dependent branches take their fallback paths.
		/// </summary>
		private int mServerMajorVersion = -1;
		private int mServerMinorVersion = -1;

		/// <summary>
		/// Finalization disposes the runspace if it is still held; CloseRunspace clears the field,
		/// so a runspace already closed explicitly is not disposed twice.
		/// </summary>
		~ActiveSyncManager()
		{
			this.CloseRunspace();
		}

		/// <summary>
		/// Condenses a pipeline's streams into one InvokeResultInfo, keeping only the first record
		/// of each stream and leaving a field null when its stream is empty. mError comes only from
		/// the first error record's exception message, and callers throughout this class treat a
		/// null mError as success.
		/// </summary>
		private InvokeResultInfo GetResultInfo(PSDataStreams aStreams)
		{
			string error = null; string errorType = null; string debug = null; 
			string warning = null; string verbose = null; string progress = null;

			if (aStreams.Error.Count > 0)
			{
				ErrorRecord err = aStreams.Error[0];
				if(err.Exception != null)
				{
					error = err.Exception.Message;
				}
				// Reason is the category's short reason text; an error record without category
				// info gets KErrUnknown as its type instead.
				if (err.CategoryInfo != null)
				{
					errorType = err.CategoryInfo.Reason;
				}
				else
				{
					errorType = KErrUnknown;
				}
			}
			if (aStreams.Warning.Count > 0)
			{
				warning = aStreams.Warning[0].Message;
			}
			if(aStreams.Verbose.Count > 0)
			{
				verbose = aStreams.Verbose[0].Message;
			}
			if (aStreams.Debug.Count > 0)
			{
				debug = aStreams.Debug[0].Message;
			}
			// Progress is rendered as "operation: status", dropping whichever part is null; a
			// record with both null yields an empty string rather than null.
			if(aStreams.Progress.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				ProgressRecord prg = aStreams.Progress[0];
				if (prg.CurrentOperation != null)
				{
					sb.Append(prg.CurrentOperation);
					sb.Append(": ");
				}
				if (prg.StatusDescription != null)
				{
					sb.Append(prg.StatusDescription);
				}
				progress = sb.ToString();
			}
			return new InvokeResultInfo(){mError = error, mErrorType = errorType, mDebug = debug,
					mWarning = warning, mVerbose = verbose, mProgress = progress};
		}

		// time span dimension
		private enum ETimeSpanDimension
		{
			/// <summary>
			/// Unit in which a policy field keeps its integer value; the converters use it to scale
			/// between Exchange's days.hours:minutes:seconds text and a single count.
			/// </summary>
			Days,
			Hours,
			Minutes,
			Seconds,
		}

		/// <summary>
		/// Parses Exchange time-span text into a count of the requested unit, returning -1 for
		/// "unlimited". With four parts the text is read as days.hours:minutes:seconds; otherwise
		/// the first three parts are hours, minutes and seconds, and days stay 0. Smaller units are
		/// truncated, not rounded: "1.02:30:00" gives 1 for Days, 26 for Hours and 1590 for
		/// Minutes.
		/// </summary>
		private int TimeSpanToInt(string aTimeSpan, ETimeSpanDimension aDim)
		{
			int res = KUncheckedValue;
			if (String.Compare(aTimeSpan, KUnlimitedValue, StringComparison.OrdinalIgnoreCase) != 0)
			{
				char[] splitter = { '.', ':' };
				// Splitting on both '.' and ':' with a limit of 4 yields [days, hours, minutes,
				// seconds] when a day part is present and three parts when it is not.
				string[] timeSpan = aTimeSpan.Split(splitter, 4);
				int days = 0; int hours = 0; int minutes = 0; int seconds = 0;
				if (timeSpan.Count() > 3)
				{
					days = Convert.ToInt32(timeSpan[0]);
					hours = Convert.ToInt32(timeSpan[1]);
					minutes = Convert.ToInt32(timeSpan[2]);
					seconds = Convert.ToInt32(timeSpan[3]);

				}
				else
				{
					hours = Convert.ToInt32(timeSpan[0]);
					minutes = Convert.ToInt32(timeSpan[1]);
					seconds = Convert.ToInt32(timeSpan[2]);
				}
				switch (aDim)
				{
					case ETimeSpanDimension.Days:
						{
							res = days;
						}
						break;
					case ETimeSpanDimension.Hours:
						{
							// The days == 0 branch gives the same value as the general formula,
							// since 0 days add nothing; either way each day counts as 24 hours.
							res = days == 0 ? hours : days * 24 + hours;
						}
						break;
					case ETimeSpanDimension.Minutes:
						{
							res = days == 0 ? hours * 60 + minutes : days * 24 * 60 + hours * 60 + minutes;
						}
						break;
					case ETimeSpanDimension.Seconds:
						{
							res = days == 0 ? hours * 60 * 60 + minutes * 60 + seconds : days * 24 * 60 * 60 + hours * 60 * 60 + minutes * 60 + seconds;
						}
						break;
				}
			}
			return res;
		}

		/// <summary>
		/// Inverse of TimeSpanToInt. It splits a count of the given unit into days, hours, minutes
		/// and seconds by integer division and formats them as "d.h:m:s" without zero padding; -1
		/// becomes "unlimited". For Minutes, 1500 gives days 1, hours 1 and minutes 0, so the text
		/// is "1.1:0:0".
		/// </summary>
		private string IntToTimeSpan(int aTime, ETimeSpanDimension aDim)
		{
			string res = null;
			if (aTime != KUncheckedValue)
			{
				int days = 0; int hours = 0; int minutes = 0; int seconds = 0;
				switch (aDim)
				{
					case ETimeSpanDimension.Days:
						{
							days = aTime;
						}
						break;
					case ETimeSpanDimension.Hours:
						{
							days = aTime / 24;
							hours = aTime - days * 24;
						}
						break;
					case ETimeSpanDimension.Minutes:
						{
							days = aTime / 60 / 24;
							hours = (aTime - days * 24 * 60) / 60;
							minutes = aTime - days * 24 * 60 - hours * 60;
						}
						break;
					case ETimeSpanDimension.Seconds:
						{
							// Example for Seconds: 90061 gives days 1 with 3661 left, then hours
							// 1, minutes 1 and seconds 1, formatted as "1.1:1:1".
							days = aTime / 60 / 60 / 24;
							hours = (aTime - days * 24 * 60 * 60) / 60 / 60;
							minutes = (aTime - days * 24 * 60 * 60 - hours * 60 * 60) / 60;
							seconds = aTime - days * 24 * 60 * 60 - hours * 60 * 60 - minutes * 60;
						}
						break;
				}
				res = String.Format("{0}.{1}:{2}:{3}", days, hours, minutes, seconds);
			}
			else
			{
				res = KUnlimitedValue;
			}
			return res;
		}		

		/// <summary>
		/// Maps "unlimited" in any letter case to -1 and otherwise parses the text as an Int32;
		/// Convert.ToInt32 throws FormatException on non-numeric text, and nothing here catches it.
		/// </summary>
		private int UnlimitedInt32ToInt(string aUnlimitedInt32)
		{
			int res = KUncheckedValue;
			if (String.Compare(aUnlimitedInt32, KUnlimitedValue, StringComparison.OrdinalIgnoreCase) != 0)
			{
				res = Convert.ToInt32(aUnlimitedInt32);
			}
			return res;
		}

		/// <summary>
		/// Reverse of UnlimitedInt32ToInt: -1 becomes "unlimited", and any other value becomes its
		/// decimal text.
		/// </summary>
		private string IntToUnlimitedInt32(int aIntValue)
		{
			string res = KUnlimitedValue;
			if (aIntValue != KUncheckedValue)
			{
				res = aIntValue.ToString();
			}
			return res;
		}

		/// <summary>
		/// Converts Exchange size text to kilobytes, with "unlimited" as -1. Which format is parsed
		/// depends on mServerMajorVersion, so the result is only meaningful after InitRunspace; for
		/// any major outside 8 and 14-and-up the value stays -1.
		/// </summary>
		private int KilobytesToInt(string aKilobytes)
		{
			int res = KUncheckedValue;
			if(String.Compare(aKilobytes, KUnlimitedValue, StringComparison.OrdinalIgnoreCase) != 0)
			{
				if(this.mServerMajorVersion >= KExchange2010)
				{
					char[] splitter = { '(', ')'};
					char[] splitter2 = { ' '};
					// For text such as "10 MB (10,485,760 bytes)", the part between the
					// parentheses is taken, cut at the first space and stripped of commas, giving
					// 10485760 bytes; dividing by 1024 yields 10240 KB.
					string kb = aKilobytes.Split(splitter, 3)[1].Split(splitter2, 2)[0].Replace(",", "");
					res = Convert.ToInt32(kb)/1024;
				}
				else if(this.mServerMajorVersion == KExchange2007)
				{
					// Major 8 writes the unit as a two-letter suffix directly after the number, so
					// "10MB" gives 10 * 1024 = 10240 KB.
					string dim = aKilobytes.Substring(aKilobytes.Length - 2, 2);
					switch(dim)
					{
						case "KB":
							{
								res = Convert.ToInt32(aKilobytes.Substring(0, aKilobytes.Length - 2));
							}
							break;
						case "MB":
							{
								res = Convert.ToInt32(aKilobytes.Substring(0, aKilobytes.Length - 2)) * 1024;
							}
							break;
						case "GB":
							{
								res = Convert.ToInt32(aKilobytes.Substring(0, aKilobytes.Length - 2)) * 1024 * 1024;
							}
							break;
						case "TB":
							{
								res = Convert.ToInt32(aKilobytes.Substring(0, aKilobytes.Length - 2)) * 1024 * 1024 * 1024;
							}
							break;
						default:
							{
								// Any other text ending in a single "B" is treated as bytes and
								// divided down, so values under 1024 bytes become 0; any other
								// suffix leaves -1.
								if (aKilobytes.Substring(aKilobytes.Length - 1, 1) == "B")
								{
									res = Convert.ToInt32(aKilobytes.Substring(0, aKilobytes.Length - 1)) / 1024;
								}
							}
							break;
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Always writes a kilobyte count with a " KB" unit, so 10240 becomes "10240 KB", and -1
		/// becomes "unlimited".
		/// </summary>
		private string IntToKilobytes(int aIntValue)
		{
			string res = KUnlimitedValue;
			if(aIntValue != KUncheckedValue)
			{
				res = String.Format("{0} KB", aIntValue);
			}
			return res;
		}

		/// <summary>
		/// Whole seconds from the Unix epoch to the given time, truncated toward zero by the cast;
		/// a time one day after the epoch gives 86400. A default DateTime with zero ticks returns 0
		/// rather than a large negative number.
		/// </summary>
		private Int64 GetSecondsFrom1970(DateTime aTime)
		{
			Int64 res = 0;
			if(aTime.Ticks != 0)
			{
				res = (Int64)(aTime - new DateTime(1970,1,1)).TotalSeconds;
			}
			return res;
		}

		/// <summary>
		/// Looks up one policy by identity and returns its Name; aName stays null when nothing is
		/// found or the command throws. Select-Object reduces each result to that one property, so
		/// the first property of the first object is the name.
		/// </summary>
		public InvokeResultInfo GetActiveSyncPolicyName(string aIdentity, out string aName)
		{
			aName = null;
			InvokeResultInfo res;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-ActiveSyncMailboxPolicy");
				ps.AddParameter("Identity", aIdentity);
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "Name"};
				ps.AddParameter("property", propertyArr);
				try
				{
					Collection<PSObject> policies = ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
					// Each condition guards one step of the path to that single value, so an empty
					// result or a null value leaves aName null instead of throwing.
					if (policies != null && policies.Count() > 0 && policies.ElementAt(0).Properties != null
						&& policies.ElementAt(0).Properties.Count() > 0 && policies.ElementAt(0).Properties.ElementAt(0).Value != null)
					{
						aName = policies.ElementAt(0).Properties.ElementAt(0).Value.ToString();
					}
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}

		/// <summary>
		/// Same pattern as GetActiveSyncPolicyName, applied to a CAS mailbox and its DisplayName;
		/// aDisplayName stays null when nothing matches or the command throws.
		/// </summary>
		public InvokeResultInfo GetMailboxDisplayName(string aIdentity, out string aDisplayName)
		{
			aDisplayName = null;
			InvokeResultInfo res;
			using(PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-CASMailbox");
				ps.AddParameter("Identity", aIdentity);
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "DisplayName" };
				ps.AddParameter("property", propertyArr);
				try
				{
					Collection<PSObject> ownerName = ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
					if (ownerName != null && ownerName.Count() > 0 && ownerName.ElementAt(0).Properties != null
						&& ownerName.ElementAt(0).Properties.Count() > 0 && ownerName.ElementAt(0).Properties.ElementAt(0).Value != null)
					{
						aDisplayName = ownerName.ElementAt(0).Properties.ElementAt(0).Value.ToString();
					}
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}

		/// <summary>
		/// Lists every CAS mailbox (ResultSize unlimited) with its mailbox Guid and the Guid of its
		/// ActiveSync policy. Mailboxes whose ExchangeVersion major differs from the server's, or
		/// that lack that property, are left out. Each kept mailbox with a policy costs one extra
		/// lookup, and the first lookup that reports an error returns at once with
		/// aAppliedPloicyInfo still null.
		/// </summary>
		public InvokeResultInfo GetAppliedPloicyInfo(out AppliedPloicyInfo[] aAppliedPloicyInfo)
		{
			aAppliedPloicyInfo = null;
			ArrayList policyInfoList = new ArrayList();
			InvokeResultInfo res;
			Collection<PSObject> mailboxCred = null;
			using(PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-CASMailbox");
				ps.AddParameter("ResultSize", KUnlimitedValue);
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "Guid", "ExchangeVersion", "ActiveSyncMailboxPolicy" };
				ps.AddParameter("property", propertyArr);
				try
				{
					mailboxCred = ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			// When the mailbox query threw, mailboxCred stays null, and the method returns an
			// empty array together with the failure in res.
			if(mailboxCred != null)
			{
				foreach (var mcred in mailboxCred)
				{
					if(mcred.Properties != null && mcred.Properties.Count() > 0)
					{
						ReadOnlyPSMemberInfoCollection<PSPropertyInfo> exchVerInfo = mcred.Properties.Match("ExchangeVersion");
						bool isCorrectExchangeVersion = false;
						int exchMajorVer = 0;
						if (exchVerInfo != null && exchVerInfo.Count > 0 && exchVerInfo[0].Value != null)
						{
							char[] splitter = { '(', ')' };
							char[] splitter2 = { '.' };
							string[] exch = exchVerInfo[0].Value.ToString().Split(splitter, 3)[1].Split(splitter2, 4);
							exchMajorVer = Convert.ToInt32(exch[0]);
							isCorrectExchangeVersion = (exchMajorVer == this.mServerMajorVersion);
						}
						if (isCorrectExchangeVersion)
						{
							AppliedPloicyInfo info = new AppliedPloicyInfo();
							foreach (var credItem in mcred.Properties)
							{
								if (credItem.Value != null)
								{
									if(credItem.Name == "Guid")
									{
										info.mMailId = credItem.Value.ToString();
									}
									else if(credItem.Name == "ActiveSyncMailboxPolicy")
									{
										string identityStr = credItem.Value.ToString();
										string policyGuid = null;
										// Turns the policy identity reported for the mailbox into
										// Guid text with one more cmdlet call. Its result replaces
										// res, so on success the method returns the last lookup's
										// stream info rather than the mailbox query's.
										res = this.GetActiveSyncPolicyGuid(identityStr, out policyGuid);
										if (res.mError != null)
										{
											return res;
										}
										info.mActiveSyncPolicy = policyGuid;
									}
								}
							}
							policyInfoList.Add(info);
						}
					}
				}
			}
			// ArrayList.ToArray with an element type yields a typed array; an empty list gives an
			// empty array, not null.
			aAppliedPloicyInfo = (AppliedPloicyInfo[])policyInfoList.ToArray(typeof(AppliedPloicyInfo));
			return res;
		}

		/// <summary>
		/// Builds one OwnerAndDevices entry for each CAS mailbox on the server's major version,
		/// holding e-mail, display name, policy Guid, policy flags and, for mailboxes with a device
		/// partnership, their device statistics. Device queries run once per such mailbox and
		/// record their own outcome in mInvokeCommandInfo, so a device failure does not stop the
		/// listing. A failed policy lookup does stop it, returning with aOwnerAndDevices null.
		/// </summary>
		public InvokeResultInfo GetOwnerAndMobileDevices(out OwnerAndDevices[] aOwnerAndDevices)
		{
			aOwnerAndDevices = null;
			ArrayList ownerList = new ArrayList();
			InvokeResultInfo res;
			Collection<PSObject> mailboxCred = null;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-CASMailbox");
				ps.AddParameter("ResultSize", KUnlimitedValue);
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "Guid", "PrimarySmtpAddress", "ActiveSyncMailboxPolicy", 
					"HasActiveSyncDevicePartnership", "ExchangeVersion", "DisplayName", "ActiveSyncMailboxPolicyIsDefaulted", "ActiveSyncEnabled" };
				ps.AddParameter("property", propertyArr);
				try
				{
					mailboxCred = ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			if(mailboxCred != null)
			{
				foreach(PSObject cred in mailboxCred)
				{
					if(cred.Properties != null && cred.Properties.Count() > 0)
					{
						ReadOnlyPSMemberInfoCollection<PSPropertyInfo> exchVerInfo = cred.Properties.Match("ExchangeVersion");
						bool isCorrectExchangeVersion = false;
						int exchMajorVer = 0;
						int exchMinorVer = 0;
						if(exchVerInfo != null && exchVerInfo.Count > 0 && exchVerInfo[0].Value != null)
						{
							char[] splitter = { '(', ')' };
							char[] splitter2 = { '.' };
							string[] exch = exchVerInfo[0].Value.ToString().Split(splitter, 3)[1].Split(splitter2, 4);
							exchMajorVer = Convert.ToInt32(exch[0]);
							exchMinorVer = Convert.ToInt32(exch[2]);
							isCorrectExchangeVersion = (exchMajorVer == this.mServerMajorVersion);						
						}
						
						if (isCorrectExchangeVersion)
						{
							OwnerAndDevices owner = new OwnerAndDevices();
							// Packs major into the high 16 bits and minor into the low bits: 14
							// and 100 give 14 * 65536 + 100 = 917604.
							owner.mExchangeVersion = exchMajorVer << 16;
							owner.mExchangeVersion = owner.mExchangeVersion | exchMinorVer;
							foreach (PSPropertyInfo curProperty in cred.Properties)
							{
								if (curProperty.Value != null)
								{
									if (curProperty.Name == "Guid")
									{
										owner.mUserIdentity = curProperty.Value.ToString();
										// The partnership flag is looked up by name rather than by
										// loop order, so the device query runs while the Guid
										// property is handled, wherever the flag sits in the
										// object.
										ReadOnlyPSMemberInfoCollection<PSPropertyInfo> partnership = 
											cred.Properties.Match("HasActiveSyncDevicePartnership");
										// The flag is compared as the text "True", which is the
										// string form of a boolean true.
										if (partnership.Count > 0 && partnership[0].Value.ToString() == "True")
										{
											Collection<PSObject> mobileDevices = null;
											using (PowerShell ps = PowerShell.Create())
											{
												ps.Runspace = this.mRunspace;
												ps.AddCommand("Get-ActiveSyncDeviceStatistics");
												// The mailbox Guid selects whose devices are
												// fetched, so the device list and the owner entry
												// refer to the same mailbox.
												ps.AddParameter("Mailbox", curProperty.Value.ToString());
												try
												{
													mobileDevices = ps.Invoke();
													owner.mInvokeCommandInfo = this.GetResultInfo(ps.Streams);
												}
												catch (Exception e)
												{
													owner.mInvokeCommandInfo = new InvokeResultInfo();
													owner.mInvokeCommandInfo.mErrorType = KErrCommandFailed;
													owner.mInvokeCommandInfo.mError = e.Message;
												}
											}
											// When the device query throws or returns nothing,
											// mDevices is never assigned and keeps the default
											// value of OwnerAndDevices.
											if (mobileDevices != null && mobileDevices.Count > 0)
											{
												ArrayList devicesList = new ArrayList();
												foreach (var mobileDevice in mobileDevices)
												{
													if (mobileDevice.Properties != null && mobileDevice.Properties.Count() > 0)
													{
														ReadOnlyPSMemberInfoCollection<PSPropertyInfo> deviceId =
															mobileDevice.Properties.Match("DeviceID");
														bool isDeviceIdNotValidate = true;
														// Only a device whose DeviceID is exactly "validate"
														// is skipped; every other device, including one
														// without a DeviceID, is added.
														if(deviceId != null && deviceId.Count > 0 && deviceId[0].Value != null && deviceId[0].Value.ToString() == "validate")
														{
															isDeviceIdNotValidate = false;
														}
														if (isDeviceIdNotValidate)
														{
															DeviceInfo dinfo = new DeviceInfo();
															foreach (PSPropertyInfo DeviceProperty in mobileDevice.Properties)
															{
																if (DeviceProperty.Value != null)
																{
																	switch (DeviceProperty.Name)
																	{
																		case "FirstSyncTime":
																			{
																				// Each timestamp is stored as seconds since the Unix
																				// epoch through GetSecondsFrom1970; the cast
																				// requires the property to hold a DateTime and
																				// throws InvalidCastException otherwise.
																				dinfo.mFirstSyncTime = this.GetSecondsFrom1970(
																					(DateTime)DeviceProperty.Value);
																			}
																			break;
																		case "LastPolicyUpdateTime":
																			{
																				dinfo.mLastPolicyUpdateTime = this.GetSecondsFrom1970(
																					(DateTime)DeviceProperty.Value);
																			}
																			break;
																		case "LastSuccessSync":
																			{
																				dinfo.mLastSuccessSync = this.GetSecondsFrom1970(
																					(DateTime)DeviceProperty.Value);
																			}
																			break;
																		case "DeviceID":
																			{
																				dinfo.mDeviceID = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DeviceWipeSentTime":
																			{
																				dinfo.mDeviceWipeSentTime = this.GetSecondsFrom1970(
																					(DateTime)DeviceProperty.Value);
																			}
																			break;
																		case "DeviceWipeRequestTime":
																			{
																				dinfo.mDeviceWipeRequestTime = this.GetSecondsFrom1970(
																					(DateTime)DeviceProperty.Value);
																			}
																			break;
																		case "DeviceWipeAckTime":
																			{
																				dinfo.mDeviceWipeAckTime = this.GetSecondsFrom1970(
																					(DateTime)DeviceProperty.Value);
																			}
																			break;
																		case "DeviceModel":
																			{
																				dinfo.mDeviceModel = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DeviceImei":
																			{
																				dinfo.mDeviceImei = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DeviceFriendlyName":
																			{
																				dinfo.mDeviceFriendlyName = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DeviceOS":
																			{
																				dinfo.mDeviceOS = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DeviceOSLanguage":
																			{
																				dinfo.mDeviceOSLanguage = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DevicePhoneNumber":
																			{
																				dinfo.mDevicePhoneNumber = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DeviceActiveSyncVersion":
																			{
																				dinfo.mDeviceActiveSyncVersion = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "Identity":
																			{
																				dinfo.mIdentity = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "IsRemoteWipeSupported":
																			{
																				// Boolean properties are unboxed directly, so a
																				// value of any other type throws
																				// InvalidCastException; nothing in this loop catches
																				// it.
																				dinfo.mIsRemoteWipeSupported = (bool)DeviceProperty.Value;
																			}
																			break;
																		case "Status":
																			{
																				dinfo.mStatus = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DevicePolicyApplied":
																			{
																				dinfo.mDevicePolicyApplied = DeviceProperty.Value.ToString();
																			}
																			break;
																		case "DevicePolicyApplicationStatus":
																			{
																				dinfo.mDevicePolicyApplicationStatus = DeviceProperty.Value.ToString();
																			}
																			break;
																	}
																}
															}
															devicesList.Add(dinfo);
														}
													}
												}
												owner.mDevices = (DeviceInfo[])devicesList.ToArray(typeof(DeviceInfo));
											}

										}							
									}
									else if (curProperty.Name == "PrimarySmtpAddress")
									{
										owner.mEMail = curProperty.Value.ToString();
									}
									else if (curProperty.Name == "ActiveSyncMailboxPolicy")
									{
										string identityStr = curProperty.Value.ToString();
										string policyGuid = null;
										// Same Guid lookup as in GetAppliedPloicyInfo; any error
										// here abandons the whole listing and drops the owners
										// gathered so far.
										res = this.GetActiveSyncPolicyGuid(identityStr, out policyGuid);
										if(res.mError != null)
										{
											return res;
										}
										owner.mActiveSyncPolicy = policyGuid;
									}
									else if(curProperty.Name == "DisplayName")
									{
										owner.mDisplayName = curProperty.Value.ToString();
									}
									else if(curProperty.Name == "ActiveSyncMailboxPolicyIsDefaulted")
									{
										owner.mActiveSyncPolicyIsDefaulted = (bool)curProperty.Value;
									}
									else if(curProperty.Name == "ActiveSyncEnabled")
									{
										owner.mActiveSyncIsEnabled = (bool)curProperty.Value;
									}
								}
							}
							ownerList.Add(owner);
						}
					}
				}
			}
			aOwnerAndDevices = (OwnerAndDevices[])ownerList.ToArray(typeof(OwnerAndDevices));
			return res;
		}

		/// <summary>
		/// Removes one device partnership by identity; only the stream summary is returned to the
		/// caller.
		/// </summary>
		public InvokeResultInfo RemoveDevice(string aDeviceId)
		{
			InvokeResultInfo res;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Remove-ActiveSyncDevice");
				ps.AddParameter("Identity", aDeviceId);
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}	

		/// <summary>
		/// Issues Clear-ActiveSyncDevice for the device identity, which requests a remote wipe;
		/// CancelWipe below reuses the same cmdlet.
		/// </summary>
		public InvokeResultInfo WipeDevice(string aDeviceId)
		{
			InvokeResultInfo res;
			using(PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Clear-ActiveSyncDevice");
				ps.AddParameter("Identity", aDeviceId);
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}

		public InvokeResultInfo CancelWipe(string aDeviceId)
		{
			InvokeResultInfo res;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Clear-ActiveSyncDevice");
				ps.AddParameter("Identity", aDeviceId);
				// Passing Cancel as a parameter without a value makes it a switch, so the same
				// cmdlet cancels a pending wipe instead of requesting one.
				ps.AddParameter("Cancel");
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}

		/// <summary>
		/// Reads the mailbox's allowed device IDs. aWhiteList stays null when the list is empty,
		/// when the value is null and when the query fails.
		/// </summary>
		public InvokeResultInfo GetWhiteList(string aUserId, out string[] aWhiteList)
		{
			aWhiteList = null;
			Collection<PSObject> res = null;
			InvokeResultInfo resInfo;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-CASMailbox");
				ps.AddParameter("Identity", aUserId);
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "ActiveSyncAllowedDeviceIDs" };
				ps.AddParameter("property", propertyArr);
				try
				{
					res = ps.Invoke();
					resInfo = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					resInfo = new InvokeResultInfo();
					resInfo.mErrorType = KErrCommandFailed;
					resInfo.mError = e.Message;
				}
			}
			if (res != null && res.Count() > 0 && res.ElementAt(0).Properties != null 
				&& res.ElementAt(0).Properties.Count() > 0 && res.ElementAt(0).Properties.ElementAt(0).Value != null)
			{
				// The property value is cast to ICollection<string>; a value of any other type
				// throws InvalidCastException outside the try block.
				ICollection<string> deviceIdList = (ICollection<string>)res.ElementAt(0).Properties.ElementAt(0).Value;
				if (deviceIdList != null && deviceIdList.Count > 0)
				{
					aWhiteList = deviceIdList.ToArray();
				}
			}
			return resInfo;
		}

		/// <summary>
		/// Replaces the mailbox's allowed device IDs with the given ones, copied into a
		/// Collection&lt;string&gt; for the cmdlet parameter; a null array is sent as an empty
		/// collection.
		/// </summary>
		public InvokeResultInfo SetWhiteList(string aUserId, string[] aWhiteList)
		{
			Collection<string> whlist = new Collection<string>();
			if (aWhiteList != null)
			{
				foreach (string dId in aWhiteList)
				{
					whlist.Add(dId);
				}
			}
			using (PowerShell ps = PowerShell.Create())
			{
				InvokeResultInfo res;
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Set-CASMailbox");
				ps.AddParameter("Identity", aUserId);
				ps.AddParameter("ActiveSyncAllowedDeviceIDs", whlist);
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
				return res;
			}
		}

		/// <summary>
		/// Mirror of GetWhiteList for ActiveSyncBlockedDeviceIDs: aBlackList stays null when the
		/// list is empty, when the value is null or when the query fails.
		/// </summary>
		public InvokeResultInfo GetBlackList(string aUserId, out string[] aBlackList)
		{
			aBlackList = null;
			Collection<PSObject> res = null;
			InvokeResultInfo resInfo;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-CASMailbox");
				ps.AddParameter("Identity", aUserId);
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "ActiveSyncBlockedDeviceIDs" };
				ps.AddParameter("property", propertyArr);
				try
				{
					res = ps.Invoke();
					resInfo = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					resInfo = new InvokeResultInfo();
					resInfo.mErrorType = KErrCommandFailed;
					resInfo.mError = e.Message;
				}
			}
			if (res != null && res.Count() > 0 && res.ElementAt(0).Properties != null
				&& res.ElementAt(0).Properties.Count() > 0 && res.ElementAt(0).Properties.ElementAt(0).Value != null)
			{
				// Same cast as in GetWhiteList; a value that is not an ICollection<string> throws
				// InvalidCastException here, outside the try block.
				ICollection<string> deviceIdList = (ICollection<string>)res.ElementAt(0).Properties.ElementAt(0).Value;
				if (deviceIdList != null && deviceIdList.Count > 0)
				{
					aBlackList = deviceIdList.ToArray();
				}
			}
			return resInfo;
		}

		/// <summary>
		/// Mirror of SetWhiteList for blocked device IDs; a null array is again sent as an empty
		/// collection.
		/// </summary>
		public InvokeResultInfo SetBlackList(string aUserId, string[] aBlackList)
		{
			Collection<string> blcklist = new Collection<string>();
			if (aBlackList != null)
			{
				foreach (string dId in aBlackList)
				{
					blcklist.Add(dId);
				}
			}
			InvokeResultInfo res;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Set-CASMailbox");
				ps.AddParameter("Identity", aUserId);
				ps.AddParameter("ActiveSyncBlockedDeviceIDs", blcklist);
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
				return res;
			}
		}

		/// <summary>
		/// aIsEnabled starts false and keeps that value when the mailbox is not found, the value is
		/// null or the command throws, so false alone does not prove the flag is off.
		/// </summary>
		public InvokeResultInfo IsActiveSyncEnabled(string aUserId, out bool aIsEnabled)
		{
			aIsEnabled = false;
			Collection<PSObject> res = null;
			InvokeResultInfo resInfo;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-CASMailbox");
				ps.AddParameter("Identity", aUserId);
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "ActiveSyncEnabled" };
				ps.AddParameter("property", propertyArr);
				try
				{
					res = ps.Invoke();
					resInfo = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					resInfo = new InvokeResultInfo();
					resInfo.mErrorType = KErrCommandFailed;
					resInfo.mError = e.Message;
				}
			}
			if (res != null && res.Count() > 0 && res.ElementAt(0).Properties != null
				&& res.ElementAt(0).Properties.Count() > 0)
			{
				var isEnabled = res.ElementAt(0).Properties.ElementAt(0).Value;
				if (isEnabled != null)
				{
					aIsEnabled = (bool)isEnabled;
				}
			}
			return resInfo;
		}

		/// <summary>
		/// Writes the mailbox's ActiveSyncEnabled flag straight from the bool argument and returns
		/// the stream summary.
		/// </summary>
		public InvokeResultInfo SetActiveSyncEnabled(string aUserId, bool aIsEnabled)
		{
			InvokeResultInfo resInfo;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Set-CASMailbox");
				ps.AddParameter("Identity", aUserId);
				ps.AddParameter("ActiveSyncEnabled", aIsEnabled);        
				try
				{
					ps.Invoke();
					resInfo = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					resInfo = new InvokeResultInfo();
					resInfo.mErrorType = KErrCommandFailed;
					resInfo.mError = e.Message;
				}
			}
			return resInfo;
		}

		/// <summary>
		/// Returns the Guid of each ActiveSync mailbox policy as text, in the order the cmdlet
		/// emits them; aPolicyList stays null when there are none or the query fails.
		/// </summary>
		public InvokeResultInfo GetActiveSyncPolicyList(out string[] aPolicyList)
		{
			aPolicyList = null;
			InvokeResultInfo res;
			Collection<PSObject> policies = null;
			
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-ActiveSyncMailboxPolicy");
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "Guid" };
				ps.AddParameter("property", propertyArr);
				try
				{
					policies = ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			if (policies != null && policies.Count() > 0)
			{
				aPolicyList = new string[policies.Count()];
				for (int i = 0; i < policies.Count(); i++)
				{
					// Select-Object leaves Guid as the only property, so the first property of
					// each object is read.
					aPolicyList[i] = policies[i].Properties.ElementAt(0).Value.ToString();
				}
			}
			return res;
		}

		/// <summary>
		/// Fetches the one policy named by aPolicyId when it is non-empty, otherwise all policies,
		/// and copies each into an ActiveSyncPolicy slot in output order. Properties are matched by
		/// name; unlisted ones and null values leave the slot's defaults. Time spans, sizes and
		/// unlimited counts pass through the converters, so the units match what
		/// NewOrSetActiveSyncPolicy converts back.
		/// </summary>
		public InvokeResultInfo GetActiveSyncPolicy(string aPolicyId, out ActiveSyncPolicy[] aActiveSyncPolicy)
		{
			aActiveSyncPolicy = null;
			InvokeResultInfo res;
			Collection<PSObject> policies = null;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-ActiveSyncMailboxPolicy");
				if (aPolicyId != null && aPolicyId.Count() > 0)
				{
					ps.AddParameter("Identity", aPolicyId);
				}
				try
				{
					policies = ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			if (policies != null && policies.Count() > 0)
			{
				aActiveSyncPolicy = new ActiveSyncPolicy[policies.Count()];
				int i = 0;
				foreach (PSObject policy in policies)
				{
					// Preset to -1 so a policy without a minimum length reads as unset;
					// NewOrSetActiveSyncPolicy turns -1 back into a null parameter.
					aActiveSyncPolicy[i].mMinDevicePasswordLength = KUncheckedValue;
					if (policy.Properties != null && policy.Properties.Count() > 0)
					{
						foreach (PSPropertyInfo info in policy.Properties)
						{
							if(info.Value != null)
							{
								switch (info.Name)
								{
									case "AllowNonProvisionableDevices":
										{
											aActiveSyncPolicy[i].mAllowNonProvisionableDevices = (bool)info.Value;
										}
										break;
									case "AlphanumericDevicePasswordRequired":
										{
											aActiveSyncPolicy[i].mAlphanumericDevicePasswordRequired = (bool)info.Value;
										}
										break;
									case "AttachmentsEnabled":
										{
											aActiveSyncPolicy[i].mAttachmentsEnabled = (bool)info.Value;
										}
										break;
									case "RequireStorageCardEncryption":
										{
											aActiveSyncPolicy[i].mRequireStorageCardEncryption = (bool)info.Value;
										}
										break;
									case "DevicePasswordEnabled":
										{
											aActiveSyncPolicy[i].mDevicePasswordEnabled = (bool)info.Value;
										}
										break;
									case "PasswordRecoveryEnabled":
										{
											aActiveSyncPolicy[i].mPasswordRecoveryEnabled = (bool)info.Value;
										}
										break;
									case "DevicePolicyRefreshInterval":
										{
											// The refresh interval is kept in whole hours; for
											// example, "1.06:00:00" becomes 30.
											aActiveSyncPolicy[i].mDevicePolicyRefreshInterval = this.TimeSpanToInt(
												info.Value.ToString(), ETimeSpanDimension.Hours);
										}
										break;
									case "AllowSimpleDevicePassword":
										{
											aActiveSyncPolicy[i].mAllowSimpleDevicePassword = (bool)info.Value;
										}
										break;
									case "MaxAttachmentSize":
										{
											// Size text is parsed according to the server major
											// version; for example, "10 MB (10,485,760 bytes)"
											// becomes 10240 on major 14 and later.
											aActiveSyncPolicy[i].mMaxAttachmentSize = this.KilobytesToInt(info.Value.ToString());
										}
										break;
									case "MinDevicePasswordLength":
										{
											aActiveSyncPolicy[i].mMinDevicePasswordLength = (int)info.Value;
										}
										break;
									case "MaxInactivityTimeDeviceLock":
										{
											// The inactivity lock is kept in whole minutes; for
											// example, "00:15:00" becomes 15.
											aActiveSyncPolicy[i].mMaxInactivityTimeDeviceLock = this.TimeSpanToInt(
												info.Value.ToString(), ETimeSpanDimension.Minutes);
										}
										break;
									case "MaxDevicePasswordFailedAttempts":
										{
											aActiveSyncPolicy[i].mMaxDevicePasswordFailedAttempts = this.UnlimitedInt32ToInt(info.Value.ToString());
										}
										break;
									case "DevicePasswordExpiration":
										{
											// Password expiration is kept in whole days; any
											// hours, minutes or seconds are dropped.
											aActiveSyncPolicy[i].mDevicePasswordExpiration = this.TimeSpanToInt(
												info.Value.ToString(), ETimeSpanDimension.Days);
										}
										break;
									case "DevicePasswordHistory":
										{
											aActiveSyncPolicy[i].mDevicePasswordHistory = (int)info.Value;
										}
										break;
									// Both names fill the same field, matching
									// NewOrSetActiveSyncPolicy, which writes IsDefault from major
									// 15 and IsDefaultPolicy below it.
									case "IsDefault":
									case "IsDefaultPolicy":
										{
											aActiveSyncPolicy[i].mIsDefaultPolicy = (bool)info.Value;
										}
										break;
									case "AllowStorageCard":
										{
											aActiveSyncPolicy[i].mAllowStorageCard = (bool)info.Value;
										}
										break;
									case "AllowCamera":
										{
											aActiveSyncPolicy[i].mAllowCamera = (bool)info.Value;
										}
										break;
									case "RequireDeviceEncryption":
										{
											aActiveSyncPolicy[i].mRequireDeviceEncryption = (bool)info.Value;
										}
										break;
									case "AllowUnsignedApplications":
										{
											aActiveSyncPolicy[i].mAllowUnsignedApplications = (bool)info.Value;
										}
										break;
									case "AllowUnsignedInstallationPackages":
										{
											aActiveSyncPolicy[i].mAllowUnsignedInstallationPackages = (bool)info.Value;
										}
										break;
									case "AllowWiFi":
										{
											aActiveSyncPolicy[i].mAllowWiFi = (bool)info.Value;
										}
										break;
									case "AllowIrDA":
										{
											aActiveSyncPolicy[i].mAllowIrDA = (bool)info.Value;
										}
										break;
									case "RequireManualSyncWhenRoaming":
										{
											aActiveSyncPolicy[i].mRequireManualSyncWhenRoaming = (bool)info.Value;
										}
										break;
									case "AllowDesktopSync":
										{
											aActiveSyncPolicy[i].mAllowDesktopSync = (bool)info.Value;
										}
										break;
									case "AllowHTMLEmail":
										{
											aActiveSyncPolicy[i].mAllowHTMLEmail = (bool)info.Value;
										}
										break;
									case "AllowBrowser":
										{
											aActiveSyncPolicy[i].mAllowBrowser = (bool)info.Value;
										}
										break;
									case "AllowConsumerEmail":
										{
											aActiveSyncPolicy[i].mAllowConsumerEmail = (bool)info.Value;
										}
										break;
									case "AllowRemoteDesktop":
										{
											aActiveSyncPolicy[i].mAllowRemoteDesktop = (bool)info.Value;
										}
										break;
									case "AllowInternetSharing":
										{
											aActiveSyncPolicy[i].mAllowInternetSharing = (bool)info.Value;
										}
										break;
									case "AllowBluetooth":
										{
											// AllowBluetooth and the two age filters keep their
											// text form; when writing, they go back as text and
											// are omitted when null.
											aActiveSyncPolicy[i].mAllowBluetooth = info.Value.ToString();
										}
										break;
									case "MaxEmailAgeFilter":
										{
											aActiveSyncPolicy[i].mMaxEmailAgeFilter = info.Value.ToString();
										}
										break;
									case "MaxCalendarAgeFilter":
										{
											aActiveSyncPolicy[i].mMaxCalendarAgeFilter = info.Value.ToString();
										}
										break;
									case "MinDevicePasswordComplexCharacters":
										{
											aActiveSyncPolicy[i].mMinDevicePasswordComplexCharacters = (int)info.Value;
										}
										break;
									case "MaxEmailBodyTruncationSize":
										{
											aActiveSyncPolicy[i].mMaxEmailBodyTruncationSize = this.UnlimitedInt32ToInt(info.Value.ToString());
										}
										break;
									// mIdentity receives the policy Guid, the same form
									// GetActiveSyncPolicyList returns.
									case "Guid":
										{
											aActiveSyncPolicy[i].mIdentity = info.Value.ToString();
										}
										break;
									case "Name":
										{
											aActiveSyncPolicy[i].mName = info.Value.ToString();
										}
										break;
								}
							}
						}
					}
					i++;
				}
			}
			return res;
		}

		/// <summary>
		/// Resolves a policy name or identity to its Guid text; it is used after creating a policy
		/// and once per mailbox in the listing methods. When nothing matches, aGuid stays null and
		/// the returned info carries no error of its own.
		/// </summary>
		private InvokeResultInfo GetActiveSyncPolicyGuid(string aIdentity, out string aGuid)
		{
			aGuid = null;
			InvokeResultInfo res;
			using(PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-ActiveSyncMailboxPolicy");
				ps.AddParameter("Identity", aIdentity);
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "Guid" };
				ps.AddParameter("property", propertyArr);
				try
				{
					Collection<PSObject> policies = ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
					if (policies != null && policies.Count() > 0 && policies.ElementAt(0).Properties != null
						&& policies.ElementAt(0).Properties.Count() > 0 && policies.ElementAt(0).Properties.ElementAt(0).Value != null)
					{
						aGuid = policies.ElementAt(0).Properties.ElementAt(0).Value.ToString();
					}
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}

		/// <summary>
		/// Creates a policy under aName and then looks it up by that name to return its Guid. The
		/// lookup runs only when creation reported no mError, and its result then becomes the
		/// returned info.
		/// </summary>
		public InvokeResultInfo NewActiveSyncPolicy(string aName, ActiveSyncPolicy aActiveSyncPolicy, out string aGuid)
		{
			aGuid = null;
			InvokeResultInfo res = this.NewOrSetActiveSyncPolicy(aName, aActiveSyncPolicy, true);
			if(res.mError == null)
			{
				res = this.GetActiveSyncPolicyGuid(aName, out aGuid);
			}
			return res;
		}
		/// <summary>
		/// Updates the policy identified by aPolicyId, sending every field of aActiveSyncPolicy,
		/// not only the changed ones.
		/// </summary>
		public InvokeResultInfo SetActiveSyncPolicy(string aPolicyId, ActiveSyncPolicy aActiveSyncPolicy)
		{
			return this.NewOrSetActiveSyncPolicy(aPolicyId, aActiveSyncPolicy, false);
		}

		/// <summary>
		/// Builds one New- or Set-ActiveSyncMailboxPolicy call carrying every policy field, turning
		/// -1 sentinels back into "unlimited" and integers back into time-span and size text. On
		/// creation, DevicePolicyRefreshInterval is left out of the first call. It is applied by a
		/// second Set call addressed by the new name, which runs only if creation left mError null
		/// and whose result replaces the creation result.
		/// </summary>
		private InvokeResultInfo NewOrSetActiveSyncPolicy(string aPolicyIdOrName, 
			ActiveSyncPolicy aActiveSyncPolicy, bool aIsNew)
		{
			InvokeResultInfo res;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				if (aIsNew)
				{
					ps.AddCommand("New-ActiveSyncMailboxPolicy");
				}
				else
				{
					ps.AddCommand("Set-ActiveSyncMailboxPolicy");
				}
				// For a new policy the string is sent as Name, for an update as Identity; a null
				// string adds neither parameter.
				if (aPolicyIdOrName != null)
				{
					if (aIsNew)
					{
						ps.AddParameter("Name", aPolicyIdOrName);
					}
					else
					{
						ps.AddParameter("Identity", aPolicyIdOrName);
					}
				}
				ps.AddParameter("AllowNonProvisionableDevices", aActiveSyncPolicy.mAllowNonProvisionableDevices);
				ps.AddParameter("AlphanumericDevicePasswordRequired", aActiveSyncPolicy.mAlphanumericDevicePasswordRequired);
				ps.AddParameter("AttachmentsEnabled", aActiveSyncPolicy.mAttachmentsEnabled);
				ps.AddParameter("RequireStorageCardEncryption", aActiveSyncPolicy.mRequireStorageCardEncryption);
				ps.AddParameter("DevicePasswordEnabled", aActiveSyncPolicy.mDevicePasswordEnabled);
				ps.AddParameter("PasswordRecoveryEnabled", aActiveSyncPolicy.mPasswordRecoveryEnabled);
				if (!aIsNew)
				{
					// Hours are turned back into "d.h:m:s" text, so 30 becomes "1.6:0:0".
					ps.AddParameter("DevicePolicyRefreshInterval", this.IntToTimeSpan(aActiveSyncPolicy.mDevicePolicyRefreshInterval,
						ETimeSpanDimension.Hours));
				}
				ps.AddParameter("AllowSimpleDevicePassword", aActiveSyncPolicy.mAllowSimpleDevicePassword);
				// Always sent in KB form, so 10240 becomes "10240 KB" and -1 becomes "unlimited".
				ps.AddParameter("MaxAttachmentSize", this.IntToKilobytes(aActiveSyncPolicy.mMaxAttachmentSize));
				// -1 becomes a null parameter value; the cast to object gives both branches of the
				// conditional one type.
				ps.AddParameter("MinDevicePasswordLength", aActiveSyncPolicy.mMinDevicePasswordLength == KUncheckedValue ? 
					null : (object)aActiveSyncPolicy.mMinDevicePasswordLength);
				// Minutes back to text: 15 becomes "0.0:15:0".
				ps.AddParameter("MaxInactivityTimeDeviceLock", this.IntToTimeSpan(aActiveSyncPolicy.mMaxInactivityTimeDeviceLock,
					ETimeSpanDimension.Minutes));
				ps.AddParameter("MaxDevicePasswordFailedAttempts", this.IntToUnlimitedInt32(aActiveSyncPolicy.mMaxDevicePasswordFailedAttempts));
				// Days back to text: 90 becomes "90.0:0:0", and -1 becomes "unlimited".
				ps.AddParameter("DevicePasswordExpiration",this.IntToTimeSpan(aActiveSyncPolicy.mDevicePasswordExpiration, 
					ETimeSpanDimension.Days));
				ps.AddParameter("DevicePasswordHistory", aActiveSyncPolicy.mDevicePasswordHistory);
				// The default-policy parameter name depends on the major version read during
				// InitRunspace; before initialisation, -1 selects IsDefaultPolicy.
				if(this.mServerMajorVersion >= KExchange2013)
				{
					ps.AddParameter("IsDefault", aActiveSyncPolicy.mIsDefaultPolicy);
				}
				else
				{
					ps.AddParameter("IsDefaultPolicy", aActiveSyncPolicy.mIsDefaultPolicy);
				}
				ps.AddParameter("AllowStorageCard", aActiveSyncPolicy.mAllowStorageCard);
				ps.AddParameter("AllowCamera", aActiveSyncPolicy.mAllowCamera);
				ps.AddParameter("RequireDeviceEncryption", aActiveSyncPolicy.mRequireDeviceEncryption);
				ps.AddParameter("AllowUnsignedApplications", aActiveSyncPolicy.mAllowUnsignedApplications);
				ps.AddParameter("AllowUnsignedInstallationPackages", aActiveSyncPolicy.mAllowUnsignedInstallationPackages);
				ps.AddParameter("AllowWiFi", aActiveSyncPolicy.mAllowWiFi);
				ps.AddParameter("AllowIrDA", aActiveSyncPolicy.mAllowIrDA);
				ps.AddParameter("RequireManualSyncWhenRoaming", aActiveSyncPolicy.mRequireManualSyncWhenRoaming);
				ps.AddParameter("AllowDesktopSync", aActiveSyncPolicy.mAllowDesktopSync);
				ps.AddParameter("AllowHTMLEmail", aActiveSyncPolicy.mAllowHTMLEmail);
				ps.AddParameter("AllowBrowser", aActiveSyncPolicy.mAllowBrowser);
				ps.AddParameter("AllowConsumerEmail", aActiveSyncPolicy.mAllowConsumerEmail);
				ps.AddParameter("AllowRemoteDesktop", aActiveSyncPolicy.mAllowRemoteDesktop);
				ps.AddParameter("AllowInternetSharing", aActiveSyncPolicy.mAllowInternetSharing);
				// These three text settings are added only when non-null, so a null value sends no
				// parameter for them.
				if(aActiveSyncPolicy.mAllowBluetooth != null)
				{
					ps.AddParameter("AllowBluetooth", aActiveSyncPolicy.mAllowBluetooth);
				}
				if(aActiveSyncPolicy.mMaxEmailAgeFilter != null)
				{
					ps.AddParameter("MaxEmailAgeFilter", aActiveSyncPolicy.mMaxEmailAgeFilter);
				}				
				if(aActiveSyncPolicy.mMaxCalendarAgeFilter != null)
				{
					ps.AddParameter("MaxCalendarAgeFilter", aActiveSyncPolicy.mMaxCalendarAgeFilter);
				}
				ps.AddParameter("MinDevicePasswordComplexCharacters", aActiveSyncPolicy.mMinDevicePasswordComplexCharacters);
				ps.AddParameter("MaxEmailBodyTruncationSize", this.IntToUnlimitedInt32(aActiveSyncPolicy.mMaxEmailBodyTruncationSize));
				// On update, a non-null mName is sent as Name; on creation, the name has already
				// come from aPolicyIdOrName.
				if(!aIsNew && aActiveSyncPolicy.mName != null)
				{
					ps.AddParameter("Name", aActiveSyncPolicy.mName);
				}
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			// The follow-up call is skipped when the first call reported an error, so in that case
			// the caller sees the creation error.
			if(res.mError == null)
			{
				if(aIsNew)
				{
					using (PowerShell ps = PowerShell.Create())
					{
						ps.Runspace = this.mRunspace;
						ps.AddCommand("Set-ActiveSyncMailboxPolicy");
						// The new policy is addressed by the name it was just created under.
						ps.AddParameter("Identity", aPolicyIdOrName);
						ps.AddParameter("DevicePolicyRefreshInterval", this.IntToTimeSpan(aActiveSyncPolicy.mDevicePolicyRefreshInterval,
											ETimeSpanDimension.Hours));
						try
						{
							ps.Invoke();
							res = this.GetResultInfo(ps.Streams);
						}
						catch (Exception e)
						{
							res = new InvokeResultInfo();
							res.mErrorType = KErrCommandFailed;
							res.mError = e.Message;
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Deletes the policy with the given identity and returns the stream summary.
		/// </summary>
		public InvokeResultInfo RemoveActiveSyncPolicy(string aPolicyId)
		{
			InvokeResultInfo res;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Remove-ActiveSyncMailboxPolicy");
				ps.AddParameter("Identity", aPolicyId);
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}

		/// <summary>
		/// Assigns the policy to the mailbox; both strings are passed through unchanged as
		/// identities.
		/// </summary>
		public InvokeResultInfo ApplyActiveSyncPolicyToMailbox(string aUserId, string aPolicyId)
		{
			InvokeResultInfo res;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Set-CASMailbox");
				ps.AddParameter("Identity", aUserId);
				ps.AddParameter("ActiveSyncMailboxPolicy", aPolicyId);
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}

		/// <summary>
		/// Returns the cached version numbers narrowed to short; both are -1 until InitRunspace has
		/// read the registry.
		/// </summary>
		public void GetServerVersion(out short aMajor, out short aMinor)
		{
			aMajor = (short)this.mServerMajorVersion;
			aMinor = (short)this.mServerMinorVersion;
		}

		/// <summary>
		/// Describes the organisation by its first accepted domain: that domain's Guid is the
		/// identity, and its name prefixed with "Cluster on domain: " is the display name. Both
		/// outputs stay null when no domain is returned.
		/// </summary>
		public InvokeResultInfo GetClusterIdentity(out string aIdentity, out string aDisplayName)
		{
			aDisplayName = null;
			aIdentity = null;
			// This preset with Completed progress is overwritten by whichever branch below runs,
			// so it is never what the method returns.
			InvokeResultInfo res = new InvokeResultInfo();
			res.mProgress = KPrgCompleted;
			Collection<PSObject> cluster = null;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				ps.AddCommand("Get-AcceptedDomain");
				ps.AddCommand("Select-Object");
				string[] propertyArr = { "DomainName", "Guid" };
				ps.AddParameter("property", propertyArr);
				try
				{
					cluster = ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			if (cluster != null && cluster.Count() > 0)
			{
				// Only the first accepted domain is used; Match finds each property by name, so
				// property order inside the object does not matter.
				PSObject domain = cluster.ElementAt(0);
				ReadOnlyPSMemberInfoCollection<PSPropertyInfo> identityName = domain.Properties.Match("Guid");
				if (identityName != null && identityName.Count > 0 && identityName[0].Value != null)
				{
					aIdentity = identityName[0].Value.ToString();
				}
				ReadOnlyPSMemberInfoCollection<PSPropertyInfo> displName = domain.Properties.Match("DomainName");
				if (displName != null && displName.Count > 0 && displName[0].Value != null)
				{
					aDisplayName = "Cluster on domain: " + displName[0].Value.ToString();
				}
			}
			return res;
		}

		/// <summary>
		/// Makes the shared runspace session view the entire forest, so later calls in the same
		/// runspace run with that setting. For major version 8, two script statements fetch the
		/// session's AD settings object into a global variable and set ViewEntireForest on it;
		/// other versions use the Set-AdServerSettings cmdlet.
		/// </summary>
		public InvokeResultInfo SetupADSearchScope()
		{
			InvokeResultInfo res;
			using (PowerShell ps = PowerShell.Create())
			{
				ps.Runspace = this.mRunspace;
				if (this.mServerMajorVersion == KExchange2007)
				{
					ps.AddScript("$global:AdminSessionADSettings = [Microsoft.Exchange.Data.Directory.AdminSessionADSettings]::Instance");
					ps.AddScript("$AdminSessionADSettings.ViewEntireForest = $True");
				}
				else
				{
					ps.AddCommand("Set-AdServerSettings");
					ps.AddParameter("ViewEntireForest", true);
				}
				try
				{
					ps.Invoke();
					res = this.GetResultInfo(ps.Streams);
				}
				catch (Exception e)
				{
					res = new InvokeResultInfo();
					res.mErrorType = KErrCommandFailed;
					res.mError = e.Message;
				}
			}
			return res;
		}

		/// <summary>
		/// Opens the shared runspace once; later calls return an InvokeResultInfo with all fields
		/// null while mIsInitialized is true. The server version must be read first, because it
		/// decides between a local runspace with the Exchange admin snap-in and a remote WSMan
		/// runspace at the URL from GetPowerShellURL. mIsInitialized is set only after Open
		/// returns, so a failed attempt can be repeated.
		/// </summary>
		public InvokeResultInfo InitRunspace()
		{
			InvokeResultInfo res = new InvokeResultInfo();
			if (!this.mIsInitialized)
			{
				try
				{
					if(this.GetServerVersionFromRegistry())
					{
						// The custom host receives this instance and is used to create the
						// runspace on both paths.
						MyHost host = new MyHost(this);
						RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
						if(this.mServerMajorVersion == KExchange2007)
						{
							PSSnapInException warning;
							runspaceConfiguration.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
							this.mRunspace = RunspaceFactory.CreateRunspace(host, runspaceConfiguration);
						}
						else
						{
							// Empty credentials with NegotiateWithImplicitCredential authenticate
							// as the account the process runs under.
							PSCredential credential = PSCredential.Empty;
							string urlShellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";
							WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(this.GetPowerShellURL()), 
								urlShellUri, credential);
							connectionInfo.SkipCACheck = true;
							connectionInfo.SkipCNCheck = true;
							connectionInfo.SkipRevocationCheck = true;
							connectionInfo.AuthenticationMechanism = AuthenticationMechanism.NegotiateWithImplicitCredential;
							this.mRunspace = RunspaceFactory.CreateRunspace(host, connectionInfo);
						}
						// Open connects or loads synchronously; any failure throws into the catch
						// blocks below and leaves mIsInitialized false.
						this.mRunspace.Open();
						if(res.mError == null)
						{
							this.mIsInitialized = true;
							res.mProgress = KPrgCompleted;
						}
					}
					else
					{
						res.mError = "Can't retrieve server version";
						res.mErrorType = KErrUnknown;
					}
				}
				catch (PSArgumentException)
				{
					// A PSArgumentException anywhere in the try block is reported as a missing
					// snap-in with KErrSnapInIsNotInstalled.
					res.mError = "The Exchange snap-In is not installed on this machine";
					res.mErrorType = KErrSnapInIsNotInstalled;
				}
				catch (Exception e)
				{
					res.mError = e.Message;
					res.mErrorType = KErrUnknown;
				}
			}
			return res;
		}

		public bool IsInitialized()
		{
			return this.mIsInitialized;
		}

		/// <summary>
		/// Disposes the runspace and forgets it; a later call, or the finalizer, finds null and
		/// does nothing.
		/// </summary>
		public void CloseRunspace()
		{
			if (this.mRunspace != null)
			{
				this.mRunspace.Dispose();
				this.mRunspace = null;
			}
		}

		/// <summary>
		/// Reads the remote PowerShell URL from a product configuration value, first in the native
		/// registry view and then in its Wow6432Node copy. When neither holds a value, it falls
		/// back to a fixed PowerShell endpoint on the local host.
		/// </summary>
		private string GetPowerShellURL()
		{
			string powerShellUrl = (string)Microsoft.Win32.Registry.GetValue(
					"HKEY_LOCAL_MACHINE\\SOFTWARE\\DaldarioLab\\Components\\34\\Connectors\\KLMODEM\\1.0.0.0\\Conset", "PShellURL", null);
			if (powerShellUrl == null)
			{
				powerShellUrl = (string)Microsoft.Win32.Registry.GetValue(
						"HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\DaldarioLab\\Components\\34\\Connectors\\KLMODEM\\1.0.0.0\\Conset", "PShellURL", null);
			}
			if(powerShellUrl == null)
			{
				powerShellUrl = "https://localhost/PowerShell";
			}
			return powerShellUrl;
		}

		/// <summary>
		/// Probes the Exchange setup keys from newest to oldest (v15, v14, v8.0) and takes the
		/// first that has MsiProductMajor, reading MsiProductMinor from that same key. Both values
		/// must exist for the version fields to change; otherwise they keep -1 and false is
		/// returned. For example, if only the v14 key exists, major becomes 14 and InitRunspace
		/// takes the remote path.
		/// </summary>
		private bool GetServerVersionFromRegistry()
		{
			bool res = false;
			string[] keyParentList = { "ExchangeServer\\v15", "ExchangeServer\\v14", "Exchange\\v8.0" };
			// LocalMachine.ToString() yields the hive's name, so the result is a full key path
			// that Registry.GetValue accepts; {0} is filled with each candidate key.
			string keyPath = Microsoft.Win32.Registry.LocalMachine.ToString() + "\\SOFTWARE\\Microsoft\\{0}\\Setup";
			object major = null; object minor = null;
			foreach(string keyParent in keyParentList)
			{
				
				string curKeyPath = String.Format(keyPath, keyParent);
				major = Microsoft.Win32.Registry.GetValue(curKeyPath, "MsiProductMajor", null);
				if(major != null)
				{
					minor = Microsoft.Win32.Registry.GetValue(curKeyPath, "MsiProductMinor", null);
					break;
				}
			}
			if(major != null && minor != null)
			{
				// The unboxing casts require both values to be stored as 32-bit integers; any
				// other type throws, which InitRunspace reports as KErrUnknown.
				this.mServerMajorVersion = (int)major;
				this.mServerMinorVersion = (int)minor;
				res = true;
			}
			return res;
		}
		/// <summary>
		/// Plain read-write state over shouldExit; nothing in this class reads it, though the host
		/// built in InitRunspace is given this instance.
		/// </summary>
		public bool ShouldExit
		{
			get { return this.shouldExit; }
			set { this.shouldExit = value; }
		}

		/// <summary>
		/// Plain read-write state over exitCode with no use inside this class.
		/// </summary>
		public int ExitCode
		{
			get { return this.exitCode; }
			set { this.exitCode = value; }
		}
	}

}
