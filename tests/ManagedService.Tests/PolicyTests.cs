/*
 * Creates, changes, lists, removes and applies ActiveSync mailbox policies, and checks each one by
 * reading it back. The New helper creates a policy from the mPolicy fixture and returns the single
 * policy found by its new guid. The theory repeats this on the 2007 and 2010 keys with the
 * snap-in.
 */
namespace VelnoVik
{
	using System.Linq;
	using Xunit;

	// the ActiveSync mailbox policy jobs, and the sizes and time spans that each Exchange version prints its own way
	public class PolicyTests : ManagerTest
	{
		/// <summary>
		/// Every New call sends this fixture, and tests compare whole read-back policies against
		/// it, so every field set here must survive the round trip.
		/// </summary>
		private ActiveSyncPolicy mPolicy = new ActiveSyncPolicy() { mDevicePasswordEnabled = true, mIsDefaultPolicy = true,
			mDevicePolicyRefreshInterval = 1, mMaxAttachmentSize = 10240, mMinDevicePasswordLength = -1,
			mMaxInactivityTimeDeviceLock = 90, mMaxDevicePasswordFailedAttempts = 8, mDevicePasswordExpiration = 30,
			mDevicePasswordHistory = 3, mAllowBluetooth = "HandsfreeOnly", mMaxEmailBodyTruncationSize = -1 };

		private ActiveSyncPolicy New(string aName)
		{
			string guid;
			Assert.Null(this.mManager.NewActiveSyncPolicy(aName, this.mPolicy, out guid).mError);
			ActiveSyncPolicy[] policies;
			Assert.Null(this.mManager.GetActiveSyncPolicy(guid, out policies).mError);
			// A lookup by guid must return exactly that one policy.
			Assert.Equal(guid, policies.Single().mIdentity);
			return policies[0];
		}

		// Exchange 2013 is NewActiveSyncPolicyGivesBackEveryField
		[Theory]
		[InlineData(K2007, 8)]
		[InlineData(K2010, 14)]
		public void NewActiveSyncPolicyReadsBackOnEachVersion(string aSetupKey, int aMajor)
		{
			this.Start(aSetupKey, aMajor, true);
			ActiveSyncPolicy policy = this.New("Phones");
			Assert.Equal(10240, policy.mMaxAttachmentSize);
			Assert.True(policy.mIsDefaultPolicy);
		}

		[Fact]
		public void NewActiveSyncPolicyGivesBackEveryField()
		{
			this.Start(K2013, 15, false);
			ActiveSyncPolicy policy = this.New("Phones");
			// The read-back copy has an identity and a name that the fixture lacks; clearing one
			// and setting the other lets the whole objects be compared.
			policy.mIdentity = null;
			this.mPolicy.mName = "Phones";
			Assert.Equal(this.mPolicy, policy);
		}

		[Fact]
		public void NewActiveSyncPolicyWithATakenNameFails()
		{
			this.Start(K2013, 15, false);
			this.New("Phones");
			string guid;
			Assert.Contains("Phones", this.mManager.NewActiveSyncPolicy("Phones", this.mPolicy, out guid).mError);
			// A second policy with a taken name fails, names it in the error and leaves the guid
			// null.
			Assert.Null(guid);
		}

		[Fact]
		public void SetActiveSyncPolicyChangesAndRenames()
		{
			this.Start(K2013, 15, false);
			string guid = this.New("Phones").mIdentity;
			// Fields not set here keep their defaults, so the comparison also checks that they
			// replaced the old values, such as mIsDefaultPolicy being true.
			this.mPolicy = new ActiveSyncPolicy() { mName = "Tablets", mMaxAttachmentSize = 1536, mMinDevicePasswordLength = 6,
				mDevicePolicyRefreshInterval = 49, mMaxInactivityTimeDeviceLock = -1, mDevicePasswordExpiration = -1, mAllowBluetooth = "Allow" };
			Assert.Null(this.mManager.SetActiveSyncPolicy(guid, this.mPolicy).mError);
			ActiveSyncPolicy[] policies;
			this.mManager.GetActiveSyncPolicy(guid, out policies);
			this.mPolicy.mIdentity = guid;
			Assert.Equal(this.mPolicy, policies.Single());
		}

		[Fact]
		public void PoliciesAreListedNamedAndRemoved()
		{
			this.Start(K2013, 15, false);
			string phones = this.New("Phones").mIdentity;
			string tablets = this.New("Tablets").mIdentity;
			string[] list;
			this.mManager.GetActiveSyncPolicyList(out list);
			// The list holds guids in the order the policies were made.
			Assert.Equal(new[] { phones, tablets }, list);
			ActiveSyncPolicy[] policies;
			this.mManager.GetActiveSyncPolicy(null, out policies);
			Assert.Equal(new[] { "Phones", "Tablets" }, policies.Select(p => p.mName));
			string name;
			this.mManager.GetActiveSyncPolicyName(tablets, out name);
			Assert.Equal("Tablets", name);
			Assert.Null(this.mManager.RemoveActiveSyncPolicy(phones).mError);
			this.mManager.GetActiveSyncPolicyList(out list);
			Assert.Equal(new[] { tablets }, list);
		}

		[Fact]
		public void ApplyActiveSyncPolicyToMailboxShowsInTheListings()
		{
			this.Start(K2013, 15, false);
			string guid = this.New("Phones").mIdentity;
			Assert.Null(this.mManager.ApplyActiveSyncPolicyToMailbox("boris@velnovik.example", "Phones").mError);
			AppliedPloicyInfo[] applied;
			this.mManager.GetAppliedPloicyInfo(out applied);
			// There is one entry per mailbox in listing order: Anna has none, and Boris has the
			// guid of Phones, which was applied by name.
			Assert.Equal(new[] { null, guid }, applied.Select(a => a.mActiveSyncPolicy));
			OwnerAndDevices boris = this.List()[1];
			Assert.Equal(guid, boris.mActiveSyncPolicy);
			// A policy applied explicitly is not reported as defaulted.
			Assert.False(boris.mActiveSyncPolicyIsDefaulted);
		}
	}
}
