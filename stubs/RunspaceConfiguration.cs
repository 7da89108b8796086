// Stand-in for Windows PowerShell 5.1's RunspaceConfiguration, which PowerShell 7 no longer has.
// In place of a snap-in it imports the PowerShell module file named after the snap-in from beside
// the program, and hands the session state it fills to RunspaceFactory.CreateRunspace.
using System;
using System.IO;

namespace System.Management.Automation.Runspaces
{
	public class RunspaceConfiguration
	{
		private InitialSessionState m_session_state = InitialSessionState.CreateDefault();

		public static RunspaceConfiguration Create()
		{
			return new RunspaceConfiguration();
		}

		public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
		{
			warning = null;
			m_session_state.ImportPSModule(new[] { Path.Combine(AppContext.BaseDirectory, name + ".psm1") });
			return null;
		}

		public static implicit operator InitialSessionState(RunspaceConfiguration config)
		{
			return config.m_session_state;
		}
	}
}
