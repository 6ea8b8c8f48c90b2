// Stand-in for the host interface of the Windows PowerShell 5 SDK: what a host such as VelnoVik's MyHost overrides.
namespace System.Management.Automation.Host
{
	using System;
	using System.Globalization;

	public abstract class PSHostUserInterface
	{
	}

	public abstract class PSHost
	{
		public abstract string Name { get; }
		public abstract Version Version { get; }
		public abstract Guid InstanceId { get; }
		public abstract PSHostUserInterface UI { get; }
		public abstract CultureInfo CurrentCulture { get; }
		public abstract CultureInfo CurrentUICulture { get; }
		public abstract void SetShouldExit(int aExitCode);
		public abstract void EnterNestedPrompt();
		public abstract void ExitNestedPrompt();
		public abstract void NotifyBeginApplication();
		public abstract void NotifyEndApplication();
	}
}
