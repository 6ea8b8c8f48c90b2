/*
 * Checks what InitRunspace does for each Exchange version key. Version 15 without the snap-in and
 * version 8 with it both complete, while a missing Setup key or a missing 2007 snap-in fails with
 * an error and leaves the manager uninitialized.
 */
namespace VelnoVik
{
	using Xunit;

	public class RunspaceTests : ManagerTest
	{
		[Fact]
		public void Exchange2013OpensTheRemoteRunspace()
		{
			Assert.Equal("Completed", this.Start(K2013, 15, false).mProgress);
			short major, minor;
			this.mManager.GetServerVersion(out major, out minor);
			Assert.True(this.mManager.IsInitialized());
			// Major and minor come from the MsiProductMajor and MsiProductMinor values that Start
			// wrote.
			Assert.Equal(15, major);
			Assert.Equal(0, minor);
		}

		[Fact]
		public void Exchange2007OpensTheLocalRunspaceWithTheSnapIn()
		{
			Assert.Equal("Completed", this.Start(K2007, 8, true).mProgress);
			string identity, name;
			Assert.Null(this.mManager.GetClusterIdentity(out identity, out name).mError);
			Assert.Equal("Cluster on domain: velnovik.example", name);
			// the scope is set by a script there, which the stand-in does not run
			Assert.Equal("KErrCommandFailed", this.mManager.SetupADSearchScope().mErrorType);
		}

		[Fact]
		public void NoSetupKeyGivesNoVersion()
		{
			Assert.Equal("Can't retrieve server version", this.Start(null, 0, false).mError);
			Assert.False(this.mManager.IsInitialized());
		}

		[Fact]
		public void Exchange2007WithoutTheSnapInSaysSo()
		{
			Assert.Equal("ErrSnapInIsNotInstalled", this.Start(K2007, 8, false).mErrorType);
			Assert.False(this.mManager.IsInitialized());
		}
	}
}
