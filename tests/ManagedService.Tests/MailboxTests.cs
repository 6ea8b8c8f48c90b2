/*
 * Checks the mailbox and phone calls of the manager, with a fresh Exchange 15 start for each test.
 * Most tests change something and then read it back through the List helper or a matching getter,
 * so they rely on the listing order: Anna, Boris, then Carla once SetupADSearchScope has widened
 * the search.
 */
namespace VelnoVik
{
	using System.Linq;
	using Xunit;

	// the mailbox and phone jobs on the sample organisation of an Exchange 2013 server
	public class MailboxTests : ManagerTest
	{
		private const string KAnna = "anna@velnovik.example";
		/// <summary>
		/// Boris is named by a guid, not an address, so the tests cover lookups by guid.
		/// </summary>
		private const string KBoris = "a1b2c3d4-0002-4000-8000-000000000002";
		private const string KAnnasPhone = "anna@velnovik.example\\ExchangeActiveSyncDevices\\ANDROID01";
		private const string KCarlasPhone = "carla@branch.velnovik.example\\ExchangeActiveSyncDevices\\IPHONE77";

		public MailboxTests()
		{
			this.Start(K2013, 15, false);
		}

		[Fact]
		public void GetClusterIdentityNamesTheFirstAcceptedDomain()
		{
			string identity, name;
			this.mManager.GetClusterIdentity(out identity, out name);
			Assert.Equal("6f1d5c62-3a0e-4b8e-9a55-1c2d3e4f5a60", identity);
			Assert.Equal("Cluster on domain: velnovik.example", name);
		}

		[Fact]
		public void GetOwnerAndMobileDevicesListsTheServersMailboxesWithTheirPhones()
		{
			OwnerAndDevices[] owners = this.List();
			Assert.Equal(new[] { KAnna, "boris@velnovik.example" }, owners.Select(o => o.mEMail));
			// 15 << 16 is 983040: the major version 15 in the upper 16 bits, with the minor 0 that
			// Start writes below it.
			Assert.Equal(15 << 16, owners[0].mExchangeVersion);
			Assert.Equal("ANDROID01", owners[0].mDevices.Single().mDeviceID);
			Assert.Equal(1767600000, owners[0].mDevices[0].mFirstSyncTime);
			Assert.Equal(0, owners[0].mDevices[0].mDeviceWipeRequestTime);
			Assert.False(owners[1].mActiveSyncIsEnabled);
			// Turning ActiveSync off leaves the device list null, not empty, unlike a mailbox
			// whose last phone was removed.
			Assert.Null(owners[1].mDevices);
		}

		[Fact]
		public void SetupADSearchScopeShowsTheOtherDomains()
		{
			Assert.Null(this.mManager.SetupADSearchScope().mError);
			Assert.Contains(this.List(), o => o.mEMail == "carla@branch.velnovik.example");
		}

		[Fact]
		public void MailboxIdentitiesThatDoNotExistComeBackAsErrors()
		{
			string name;
			InvokeResultInfo res = this.mManager.GetMailboxDisplayName("nobody@velnovik.example", out name);
			Assert.Contains("nobody@velnovik.example", res.mError);
			Assert.Equal("ManagementObjectNotFoundException", res.mErrorType);
			// The missing mailbox is reported in the result rather than thrown, and the out value
			// stays null.
			Assert.Null(name);
		}

		[Fact]
		public void GetMailboxDisplayNameFindsTheMailboxByGuid()
		{
			string name;
			this.mManager.GetMailboxDisplayName(KBoris, out name);
			Assert.Equal("Boris Lind", name);
		}

		[Fact]
		public void SetActiveSyncEnabledTurnsActiveSyncOn()
		{
			bool isEnabled;
			this.mManager.IsActiveSyncEnabled(KBoris, out isEnabled);
			Assert.False(isEnabled);
			Assert.Null(this.mManager.SetActiveSyncEnabled(KBoris, true).mWarning);
			this.mManager.IsActiveSyncEnabled(KBoris, out isEnabled);
			Assert.True(isEnabled);
			// The first call changes the setting and gives no warning; setting the same value
			// again only gives a warning.
			Assert.Contains("no settings", this.mManager.SetActiveSyncEnabled(KBoris, true).mWarning);
		}

		[Fact]
		public void WhiteAndBlackListsAreSetAndEmptied()
		{
			string[] list;
			this.mManager.GetWhiteList(KAnna, out list);
			Assert.Equal(new[] { "ANDROID01" }, list);
			// Null empties the list, and an empty list reads back as null.
			this.mManager.SetWhiteList(KAnna, null);
			this.mManager.GetWhiteList(KAnna, out list);
			Assert.Null(list);
			this.mManager.SetBlackList(KAnna, new[] { "X1", "X2" });
			this.mManager.GetBlackList(KAnna, out list);
			Assert.Equal(new[] { "X1", "X2" }, list);
		}

		[Fact]
		public void WipeDeviceAndCancelWipeShowInTheListing()
		{
			this.mManager.SetupADSearchScope();
			Assert.Null(this.mManager.WipeDevice(KCarlasPhone).mError);
			// Index 2 is Carla, and each check reads a new listing.
			DeviceInfo phone = this.List()[2].mDevices[0];
			Assert.Equal("DeviceWipePending", phone.mStatus);
			Assert.True(phone.mDeviceWipeRequestTime > 0);
			Assert.Null(this.mManager.CancelWipe(KCarlasPhone).mError);
			phone = this.List()[2].mDevices[0];
			Assert.Equal("DeviceOk", phone.mStatus);
			Assert.Equal(0, phone.mDeviceWipeRequestTime);
		}

		[Fact]
		public void RemoveDeviceTakesThePhoneOffTheListing()
		{
			Assert.Null(this.mManager.RemoveDevice(KAnnasPhone).mError);
			// Assert.Empty fails on null, so removing Anna's only phone leaves an empty array,
			// unlike Boris's null.
			Assert.Empty(this.List()[0].mDevices);
		}
	}
}
