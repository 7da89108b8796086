/*
 * Opens a local PowerShell runspace, creates a Kerberos remote session to the Exchange endpoint on
 * this same machine, and imports that session so later pipelines on the runspace can run Exchange
 * cmdlets. init_exchange_remote fills the shared runspace, session and version fields, so it must
 * run before anything uses them. Other helpers check whether the current domain has a parent and
 * collect the current user's group names from Active Directory. Failures go through process_error.
 */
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
		// Any value other than "ps_exchange_2010", including null or empty, selects 2013.
		m_exchange_version = ((msg_parms == "ps_exchange_2010") ? PS_EXCHANGE_VERSION.PS_EXCHANGE_2010 : PS_EXCHANGE_VERSION.PS_EXCHANGE_2013);
		m_errors.Clear();
		bool success = false;
		try
		{
			m_run_space = RunspaceFactory.CreateRunspace();
			m_run_space.Open();
			// The Exchange server is this computer, reached by its fully qualified domain name.
			IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
			// Example: host "mail" in domain "corp.local" gives "mail.corp.local". With no domain,
			// the bare host name is used.
			string server_name = (string.IsNullOrEmpty(properties.DomainName) ? properties.HostName : (properties.HostName + "." + properties.DomainName));
			using Pipeline pipeline = m_run_space.CreatePipeline();
			Command command = new Command("New-PSSession");
			command.Parameters.Add(new CommandParameter("ConfigurationName", "Microsoft.Exchange"));
			command.Parameters.Add(new CommandParameter("ConnectionUri", "http://" + server_name + "/PowerShell/"));
			command.Parameters.Add(new CommandParameter("Authentication", "Kerberos"));
			pipeline.Commands.Add(command);
			Collection<PSObject> collection = pipeline.Invoke();
			success = check_invoke(pipeline);
			pipeline.Stop();
			if (success)
			{
				// Only the first object returned by New-PSSession is kept as the session.
				m_remote_session = collection[0];
				Command import_command = new Command("Import-PSSession");
				import_command.Parameters.Add(new CommandParameter("Session", m_remote_session));
				// The import runs in a new pipeline on the same runspace because the first
				// pipeline has been stopped.
				success = invoke_command(m_run_space.CreatePipeline(), import_command);
			}
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
		}
		m_logger.info_msg("--- init_exchange_remote");
		if (success)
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
			string user_path = "LDAP://" + UserPrincipal.Current.DistinguishedName;
			// Only the memberOf values on the user's own entry are read, so groups reached only
			// through nesting are not listed.
			foreach (string group_dn in new DirectorySearcher(new DirectoryEntry(user_path)).FindOne().Properties["memberOf"])
			{
				// Name looks like "CN=Organization Management": the group name follows the last '='.
				string name = new DirectoryEntry("LDAP://" + group_dn).Name;
				groups.Add(name.Remove(0, name.LastIndexOf('=') + 1));
			}
		}
		catch (Exception ex)
		{
			process_error(ex);
			// Names added before the failure stay in the caller's list.
			return -1;
		}
		// The count includes any entries the caller's list already held.
		return groups.Count;
	}
}
