/*
 * Declares the methods that ActiveSyncManager offers and the structs they pass. All but three
 * methods return an InvokeResultInfo, and their other data comes back through out parameters,
 * which Program's console prints after the return value. GetServerVersion, IsInitialized and
 * CloseRunspace are the three exceptions. Program calls InitRunspace before any other method and
 * CloseRunspace last.
 */
namespace VelnoVik
{
	using System;

	// what the COM callers of ActiveSyncManager see
	public interface ActiveSyncManagerInterface
	{
		InvokeResultInfo GetActiveSyncPolicyName(string aIdentity, out string aName);
		InvokeResultInfo GetMailboxDisplayName(string aIdentity, out string aDisplayName);
		InvokeResultInfo GetAppliedPloicyInfo(out AppliedPloicyInfo[] aAppliedPloicyInfo);
		InvokeResultInfo GetOwnerAndMobileDevices(out OwnerAndDevices[] aOwnerAndDevices);
		InvokeResultInfo RemoveDevice(string aDeviceId);
		InvokeResultInfo WipeDevice(string aDeviceId);
		InvokeResultInfo CancelWipe(string aDeviceId);
		/// <summary>
		/// From Program's console, a string[] argument is one word split on commas, so "a,b" gives
		/// two entries and "null" gives null.
		/// </summary>
		InvokeResultInfo GetWhiteList(string aUserId, out string[] aWhiteList);
		InvokeResultInfo SetWhiteList(string aUserId, string[] aWhiteList);
		InvokeResultInfo GetBlackList(string aUserId, out string[] aBlackList);
		InvokeResultInfo SetBlackList(string aUserId, string[] aBlackList);
		InvokeResultInfo IsActiveSyncEnabled(string aUserId, out bool aIsEnabled);
		/// <summary>
		/// Program passes the word through Convert.ChangeType, so the flag is written as true or
		/// false, in any case.
		/// </summary>
		InvokeResultInfo SetActiveSyncEnabled(string aUserId, bool aIsEnabled);
		InvokeResultInfo GetActiveSyncPolicyList(out string[] aPolicyList);
		InvokeResultInfo GetActiveSyncPolicy(string aPolicyId, out ActiveSyncPolicy[] aActiveSyncPolicy);
		/// <summary>
		/// Program gives the ActiveSyncPolicy every word after the name. It therefore has to be the
		/// last in-parameter, here and in SetActiveSyncPolicy.
		/// </summary>
		InvokeResultInfo NewActiveSyncPolicy(string aName, ActiveSyncPolicy aActiveSyncPolicy, out string aGuid);
		InvokeResultInfo SetActiveSyncPolicy(string aPolicyId, ActiveSyncPolicy aActiveSyncPolicy);
		InvokeResultInfo RemoveActiveSyncPolicy(string aPolicyId);
		InvokeResultInfo ApplyActiveSyncPolicyToMailbox(string aUserId, string aPolicyId);
		/// <summary>
		/// Returns no InvokeResultInfo, so Program prints only aMajor and aMinor.
		/// </summary>
		void GetServerVersion(out short aMajor, out short aMinor);
		InvokeResultInfo GetClusterIdentity(out string aIdentity, out string aDisplayName);
		InvokeResultInfo SetupADSearchScope();
		InvokeResultInfo InitRunspace();
		bool IsInitialized();
		void CloseRunspace();
	}

	/// <summary>
	/// Program's Print skips null fields, so a call that sets none of them prints just
	/// "InitRunspace: InvokeResultInfo".
	/// </summary>
	public struct InvokeResultInfo
	{
		public string mError;
		public string mErrorType;
		public string mDebug;
		public string mWarning;
		public string mVerbose;
		public string mProgress;
	}

	public struct AppliedPloicyInfo
	{
		public string mMailId;
		public string mActiveSyncPolicy;
	}

	public struct OwnerAndDevices
	{
		public string mUserIdentity;
		public string mEMail;
		public string mDisplayName;
		public int mExchangeVersion;
		public string mActiveSyncPolicy;
		public bool mActiveSyncPolicyIsDefaulted;
		public bool mActiveSyncIsEnabled;
		/// <summary>
		/// Each owner carries its own result besides the method's, printed as
		/// aOwnerAndDevices[i].mInvokeCommandInfo.
		/// </summary>
		public InvokeResultInfo mInvokeCommandInfo;
		public DeviceInfo[] mDevices;
	}

	public struct DeviceInfo
	{
		public string mIdentity;
		public string mDeviceID;
		public string mDeviceModel;
		public string mDeviceImei;
		public string mDeviceFriendlyName;
		public string mDeviceOS;
		public string mDeviceOSLanguage;
		public string mDevicePhoneNumber;
		public string mDeviceActiveSyncVersion;
		public string mStatus;
		public string mDevicePolicyApplied;
		public string mDevicePolicyApplicationStatus;
		public bool mIsRemoteWipeSupported;
		public Int64 mFirstSyncTime;
		public Int64 mLastPolicyUpdateTime;
		public Int64 mLastSuccessSync;
		public Int64 mDeviceWipeSentTime;
		public Int64 mDeviceWipeRequestTime;
		public Int64 mDeviceWipeAckTime;
	}

	/// <summary>
	/// Program builds one with new ActiveSyncPolicy(), so fields not named on the line keep false,
	/// 0 or null. It finds each field by its exact public name, e.g. mMinDevicePasswordLength=4.
	/// </summary>
	public struct ActiveSyncPolicy
	{
		public string mIdentity;
		public string mName;
		public bool mIsDefaultPolicy;
		public bool mAllowNonProvisionableDevices;
		public bool mAlphanumericDevicePasswordRequired;
		public bool mAttachmentsEnabled;
		public bool mRequireStorageCardEncryption;
		public bool mDevicePasswordEnabled;
		public bool mPasswordRecoveryEnabled;
		public int mDevicePolicyRefreshInterval;
		public bool mAllowSimpleDevicePassword;
		public int mMaxAttachmentSize;
		public int mMinDevicePasswordLength;
		public int mMaxInactivityTimeDeviceLock;
		public int mMaxDevicePasswordFailedAttempts;
		public int mDevicePasswordExpiration;
		public int mDevicePasswordHistory;
		public bool mAllowStorageCard;
		public bool mAllowCamera;
		public bool mRequireDeviceEncryption;
		public bool mAllowUnsignedApplications;
		public bool mAllowUnsignedInstallationPackages;
		public bool mAllowWiFi;
		public bool mAllowIrDA;
		public bool mRequireManualSyncWhenRoaming;
		public bool mAllowDesktopSync;
		public bool mAllowHTMLEmail;
		public bool mAllowBrowser;
		public bool mAllowConsumerEmail;
		public bool mAllowRemoteDesktop;
		public bool mAllowInternetSharing;
		/// <summary>
		/// These three are strings, so Program stores the word as typed, with no check of its
		/// value.
		/// </summary>
		public string mAllowBluetooth;
		public string mMaxEmailAgeFilter;
		public string mMaxCalendarAgeFilter;
		public int mMinDevicePasswordComplexCharacters;
		public int mMaxEmailBodyTruncationSize;
	}
}
