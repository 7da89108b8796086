using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

internal enum PS_EXCHANGE_VERSION
{
	PS_NOT_KNOWN,
	PS_EXCHANGE_2007,
	PS_EXCHANGE_2010,
	PS_EXCHANGE_2013
}

internal partial class ps_calls
{
	private string init_exchange_remote(string msg_parms)
	{
		m_logger.info_msg("+++ init_exchange_remote");
		// Any msg_parms other than "ps_exchange_2010" selects Exchange 2013, so an unknown value
		// is never rejected here.
		m_exchange_version = ((msg_parms == "ps_exchange_2010") ? PS_EXCHANGE_VERSION.PS_EXCHANGE_2010 : PS_EXCHANGE_VERSION.PS_EXCHANGE_2013);
		m_errors.Clear();
		bool flag = false;
		try
		{
			m_run_space = RunspaceFactory.CreateRunspace();
			m_run_space.Open();
			// The Exchange server is this computer, reached by its fully qualified domain name.
			IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
			// Host "ex01" in domain "corp.example" gives "ex01.corp.example"; with no DNS domain
			// only "ex01" is used.
			string text = (string.IsNullOrEmpty(properties.DomainName) ? properties.HostName : (properties.HostName + "." + properties.DomainName));
			using Pipeline pipeline = m_run_space.CreatePipeline();
			Command command = new Command("New-PSSession");
			command.Parameters.Add(new CommandParameter("ConfigurationName", "Microsoft.Exchange"));
			command.Parameters.Add(new CommandParameter("ConnectionUri", "http://" + text + "/PowerShell/"));
			command.Parameters.Add(new CommandParameter("Authentication", "Kerberos"));
			pipeline.Commands.Add(command);
			Collection<PSObject> collection = pipeline.Invoke();
			flag = check_invoke(pipeline);
			pipeline.Stop();
			if (flag)
			{
				// New-PSSession's first output is the session; Import-PSSession brings its
				// Exchange cmdlets into this runspace for later pipelines.
				m_remote_session = collection[0];
				Command command2 = new Command("Import-PSSession");
				command2.Parameters.Add(new CommandParameter("Session", m_remote_session));
				flag = invoke_command(m_run_space.CreatePipeline(), command2);
			}
		}
		catch (Exception ex)
		{
			// Any exception, from opening the runspace onwards, ends in construct_error_message
			// below rather than escaping.
			process_error(ex);
			flag = false;
		}
		m_logger.info_msg("--- init_exchange_remote");
		if (flag)
		{
			return "ps_call_success";
		}
		return construct_error_message();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	private bool is_parent_child_domain()
	{
		// A child domain is one that has a parent domain.
		return Domain.GetCurrentDomain().Parent != null;
	}

	private int get_users_groups(List<string> groups)
	{
		try
		{
			string path = "LDAP://" + UserPrincipal.Current.DistinguishedName;
			// A failure anywhere in this loop gives -1, but groups already added stay in the list.
			foreach (string item in new DirectorySearcher(new DirectoryEntry(path)).FindOne().Properties["memberOf"])
			{
				// Name looks like "CN=Organization Management": the group name follows the last '='.
				string name = new DirectoryEntry("LDAP://" + item).Name;
				// "CN=Organization Management" gives "Organization Management"; a name with no '='
				// is kept whole, as LastIndexOf gives -1.
				groups.Add(name.Remove(0, name.LastIndexOf('=') + 1));
			}
		}
		catch (Exception ex)
		{
			process_error(ex);
			return -1;
		}
		// Counts the whole list, so entries the caller put in beforehand are included.
		return groups.Count;
	}
}
