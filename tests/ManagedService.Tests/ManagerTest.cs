/*
 * Sets up each test: Start rebuilds the registry keys the manager reads and calls InitRunspace,
 * and Dispose closes the runspace afterwards. Parallel runs are off because every test shares one
 * process-wide registry folder and environment.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelnoVik
{
	using System;
	using System.IO;
	using Microsoft.Win32;
	using Xunit;

	// Registry and environment are per process: each test starts an ActiveSyncManager on its own Setup key,
	// in a registry folder of the tests' own, on the sample organisation of stubs/.
	public abstract class ManagerTest : IDisposable
	{
		protected const string K2007 = "Exchange\\v8.0";
		protected const string K2010 = "ExchangeServer\\v14";
		protected const string K2013 = "ExchangeServer\\v15";

		protected ActiveSyncManagerInterface mManager = new ActiveSyncManager();

		static ManagerTest()
		{
			// This runs once per process, so every test uses this one new folder, which Start
			// clears.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "velnovik-" + Guid.NewGuid()));
			Environment.SetEnvironmentVariable("EXCHANGE_ORGANIZATION", Path.Combine(
				AppDomain.CurrentDomain.BaseDirectory, "organization.xml"));
		}

		protected InvokeResultInfo Start(string aSetupKey, int aMajor, bool aHasSnapIn)
		{
			// The false argument means no error when SOFTWARE is not there yet, as in the first
			// test.
			Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
			// A null key writes no Setup key, so the manager finds no version.
			if (aSetupKey != null)
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\" + aSetupKey + "\\Setup"))
				{
					key.SetValue("MsiProductMajor", aMajor, RegistryValueKind.DWord);
					key.SetValue("MsiProductMinor", 0, RegistryValueKind.DWord);
				}
			}
			if (aHasSnapIn)
			{
				// This is the key that RunspaceConfiguration.AddPSSnapIn looks for.
				Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\PowerShell\\1\\PowerShellSnapIns\\"
					+ "Microsoft.Exchange.Management.PowerShell.Admin").Close();
			}
			return this.mManager.InitRunspace();
		}

		protected OwnerAndDevices[] List()
		{
			OwnerAndDevices[] owners;
			Assert.Null(this.mManager.GetOwnerAndMobileDevices(out owners).mError);
			return owners;
		}

		public void Dispose()
		{
			this.mManager.CloseRunspace();
		}
	}
}
