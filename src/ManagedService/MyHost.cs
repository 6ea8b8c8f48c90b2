/*
 * Supplies the PowerShell host for ActiveSyncManager's runspace: a fixed name and version 1.0, an
 * id fixed per instance, the thread's current cultures and no user interface. SetShouldExit only
 * records the request and the exit code on the manager; the prompt and application notices do
 * nothing.
 */
namespace VelnoVik
{
	using System;
	using System.Globalization;
	using System.Management.Automation.Host;

	// the host of the runspace that ActiveSyncManager opens: a request to exit goes to the manager
	internal class MyHost : PSHost
	{
		private ActiveSyncManager mManager;
		/// <summary>
		/// Made once, so InstanceId stays the same for the host's whole life.
		/// </summary>
		private Guid mInstanceId = Guid.NewGuid();

		public MyHost(ActiveSyncManager aManager)
		{
			this.mManager = aManager;
		}

		public override string Name
		{
			get { return "VelnoVikHost"; }
		}

		public override Version Version
		{
			get { return new Version(1, 0); }
		}

		public override Guid InstanceId
		{
			get { return this.mInstanceId; }
		}

		public override PSHostUserInterface UI
		{
			get { return null; }
		}

		public override CultureInfo CurrentCulture
		{
			get { return CultureInfo.CurrentCulture; }
		}

		public override CultureInfo CurrentUICulture
		{
			get { return CultureInfo.CurrentUICulture; }
		}

		public override void SetShouldExit(int aExitCode)
		{
			this.mManager.ShouldExit = true;
			this.mManager.ExitCode = aExitCode;
		}

		public override void EnterNestedPrompt()
		{
		}

		public override void ExitNestedPrompt()
		{
		}

		public override void NotifyBeginApplication()
		{
		}

		public override void NotifyEndApplication()
		{
		}
	}
}
