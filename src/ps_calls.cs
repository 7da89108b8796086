/*
 * Runs Exchange management cmdlets and scripts through one PowerShell runspace, checks the current
 * Windows user's Active Directory groups and roles, and answers each call with a '~'-separated
 * string that starts with "ps_call_success" or "ps_call_fail". init_exchange must run before any
 * cmdlet method, because every cmdlet method builds its pipeline from m_run_space. Most public
 * methods clear m_errors first. check_invoke and process_error then add messages to it, and
 * construct_error_message joins them into the failure reply. Dispose closes the runspace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

internal partial class ps_calls : IDisposable
{
	/// <summary>
	/// Snap-in configuration for the local runspace; only the "ps_exchange_2007" path of
	/// init_exchange sets it.
	/// </summary>
	private RunspaceConfiguration m_rs_config;

	private PSSnapInInfo m_psinfo;

	/// <summary>
	/// Every cmdlet method creates its pipeline from this runspace. It stays null until
	/// init_exchange opens one, so an earlier call throws inside its try and comes back as a fail
	/// reply.
	/// </summary>
	private Runspace m_run_space;

	/// <summary>
	/// Holds the messages for the current call only. Each public cmdlet method clears it,
	/// check_invoke and process_error append to it, and construct_error_message reads it.
	/// </summary>
	private List<string> m_errors;

	private PSObject m_remote_session;

	private ps_log m_logger;

	/// <summary>
	/// Stays PS_NOT_KNOWN until init_exchange records 2007. has_extended_capabilities reads it when
	/// the caller supplies no version.
	/// </summary>
	private PS_EXCHANGE_VERSION m_exchange_version;

	/// <summary>
	/// C runtime parser for the leading decimal digits of a null-terminated string: "15" gives 15,
	/// "abc" gives 0.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	private static extern unsafe int atoi(sbyte* str);

	public ps_calls(ps_log logger)
	{
		m_rs_config = null;
		m_psinfo = null;
		m_run_space = null;
		m_errors = null;
		m_logger = logger;
		m_exchange_version = PS_EXCHANGE_VERSION.PS_NOT_KNOWN;
		m_errors = new List<string>();
	}

	/// <summary>
	/// Does nothing when no runspace was ever opened.
	/// </summary>
	private void close_runspace()
	{
		if (m_run_space != null)
		{
			m_run_space.Close();
		}
	}

	/// <summary>
	/// msg_parms must hold at least four '~' fields: source database, source store mailbox, target
	/// mailbox and target root folder. With fewer fields, the indexing throws
	/// ArgumentOutOfRangeException before the try, so it reaches the caller instead of a fail
	/// string.
	/// </summary>
	public string copy_mailbox(string msg_parms)
	{
		List<string> fields = new List<string>(msg_parms.Split('~'));
		string source_database = fields[0];
		string source_store_mailbox = fields[1];
		string target_mailbox = fields[2];
		string target_root_folder = fields[3];
		m_errors.Clear();
		bool success = false;
		try
		{
			using Pipeline pipeline = m_run_space.CreatePipeline();
			Command command = new Command("New-MailboxRestoreRequest");
			command.Parameters.Add(new CommandParameter("SourceDatabase", source_database));
			command.Parameters.Add(new CommandParameter("SourceStoreMailbox", source_store_mailbox));
			command.Parameters.Add(new CommandParameter("TargetMailbox", target_mailbox));
			command.Parameters.Add(new CommandParameter("TargetRootFolder", target_root_folder));
			command.Parameters.Add(new CommandParameter("AllowLegacyDNMismatch", value: true));
			pipeline.Commands.Add(command);
			// The cmdlet's output is discarded. Only the error stream, read by check_invoke,
			// decides the reply.
			pipeline.Invoke();
			success = check_invoke(pipeline);
			pipeline.Stop();
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
		}
		if (success)
		{
			return "ps_call_success";
		}
		return construct_error_message();
	}

	/// <summary>
	/// A clean lookup of one database replies "ps_call_success~&lt;guid&gt;~ps_false". When the
	/// lookup matches several databases, no message is added, so the reply is the bare
	/// "ps_call_fail". When it matches none, collection[0] throws and process_error supplies the
	/// message and stack trace.
	/// </summary>
	public string get_database_guid(string db_name)
	{
		string guid = null;
		// The success branch is only reached after had_error has been reset to false, so a success
		// reply always ends in ps_false.
		bool had_error = true;
		m_errors.Clear();
		bool success = false;
		try
		{
			using Pipeline pipeline = m_run_space.CreatePipeline();
			Command command = new Command("Get-MailboxDatabase");
			command.Parameters.Add(new CommandParameter("Identity", db_name));
			pipeline.Commands.Add(command);
			Collection<PSObject> collection = pipeline.Invoke();
			if (check_invoke(pipeline))
			{
				had_error = false;
				if (collection.Count > 1)
				{
					success = false;
				}
				else
				{
					guid = collection[0].Properties["GUID"].Value.ToString();
					success = true;
				}
			}
			pipeline.Stop();
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
			had_error = true;
		}
		if (success)
		{
			StringBuilder stringBuilder = new StringBuilder("ps_call_success");
			stringBuilder.Append("~");
			stringBuilder.Append(guid);
			stringBuilder.Append("~");
			stringBuilder.Append(had_error ? "ps_true" : "ps_false");
			return stringBuilder.ToString();
		}
		return construct_error_message();
	}

	/// <summary>
	/// Follows the same pattern as get_database_guid but reports the Recovery flag: for example
	/// "ps_call_success~ps_true~ps_false" for a recovery database.
	/// </summary>
	public string get_database_type(string db_name)
	{
		bool had_error = true;
		m_errors.Clear();
		bool success = false;
		bool is_recovery = false;
		try
		{
			using Pipeline pipeline = m_run_space.CreatePipeline();
			Command command = new Command("Get-MailboxDatabase");
			command.Parameters.Add(new CommandParameter("Identity", db_name));
			pipeline.Commands.Add(command);
			Collection<PSObject> collection = pipeline.Invoke();
			if (check_invoke(pipeline))
			{
				had_error = false;
				if (collection.Count > 1)
				{
					success = false;
				}
				else
				{
					// Convert.ToBoolean turns a null value into false and parses text such as
					// "True".
					is_recovery = Convert.ToBoolean(collection[0].Properties["Recovery"].Value);
					success = true;
				}
			}
			pipeline.Stop();
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
			had_error = true;
		}
		if (success)
		{
			StringBuilder stringBuilder = new StringBuilder("ps_call_success");
			stringBuilder.Append("~");
			stringBuilder.Append(is_recovery ? "ps_true" : "ps_false");
			stringBuilder.Append("~");
			stringBuilder.Append(had_error ? "ps_true" : "ps_false");
			return stringBuilder.ToString();
		}
		return construct_error_message();
	}

	/// <summary>
	/// msg_parms is passed whole as the mailbox identity. The database of the first returned
	/// mailbox is sent back as "ps_call_success~&lt;database&gt;", and an empty result throws at
	/// collection[0] and becomes a fail reply.
	/// </summary>
	public string get_mailbox_dbname(string msg_parms)
	{
		string database = null;
		m_errors.Clear();
		bool success = false;
		try
		{
			using Pipeline pipeline = m_run_space.CreatePipeline();
			Command command = new Command("Get-Mailbox");
			command.Parameters.Add(new CommandParameter("Identity", msg_parms));
			pipeline.Commands.Add(command);
			Collection<PSObject> collection = pipeline.Invoke();
			success = check_invoke(pipeline);
			if (success)
			{
				database = collection[0].Properties["database"].Value.ToString();
			}
			pipeline.Stop();
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
		}
		if (success)
		{
			StringBuilder stringBuilder = new StringBuilder("ps_call_success");
			stringBuilder.Append("~");
			stringBuilder.Append(database);
			return stringBuilder.ToString();
		}
		return construct_error_message();
	}

	/// <summary>
	/// Only the first '~' field is used as the identity, but at least two fields must be present.
	/// The split and indexing sit outside the try, so a short input throws to the caller.
	/// </summary>
	public string get_mailbox_guid_by_username(string msg_parms)
	{
		List<string> fields = new List<string>(msg_parms.Split('~'));
		string identity = fields[0];
		string text = fields[1];
		bool had_error = true;
		m_errors.Clear();
		bool success = false;
		string mailbox_guid = null;
		try
		{
			using Pipeline pipeline = m_run_space.CreatePipeline();
			Command command = new Command("Get-MailboxStatistics");
			command.Parameters.Add(new CommandParameter("Identity", identity));
			pipeline.Commands.Add(command);
			Collection<PSObject> collection = pipeline.Invoke();
			success = check_invoke(pipeline);
			if (success)
			{
				had_error = false;
				mailbox_guid = collection[0].Properties["MailboxGuid"].Value.ToString();
			}
			pipeline.Stop();
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
			had_error = true;
		}
		if (success)
		{
			StringBuilder stringBuilder = new StringBuilder("ps_call_success");
			stringBuilder.Append("~");
			stringBuilder.Append(mailbox_guid);
			stringBuilder.Append("~");
			stringBuilder.Append(had_error ? "ps_true" : "ps_false");
			return stringBuilder.ToString();
		}
		return construct_error_message();
	}

	/// <summary>
	/// Adds five '~' fields for each mailbox in the database: display name, legacy DN, total item
	/// size, item count and an archive flag. Two mailboxes give "ps_call_success" followed by ten
	/// fields, and an empty database gives "ps_call_success" alone.
	/// </summary>
	public string get_mailboxes(string db_name)
	{
		// The prefix is written first so the mailbox fields can be appended straight after it. On
		// failure this builder is dropped and construct_error_message builds a new reply.
		StringBuilder stringBuilder = new StringBuilder("ps_call_success");
		m_errors.Clear();
		bool success = false;
		try
		{
			using Pipeline pipeline = m_run_space.CreatePipeline();
			Command command = new Command("Get-MailboxStatistics");
			command.Parameters.Add(new CommandParameter("Database", db_name));
			pipeline.Commands.Add(command);
			Collection<PSObject> collection = pipeline.Invoke();
			success = check_invoke(pipeline);
			if (success)
			{
				for (int i = 0; i < collection.Count; i++)
				{
					stringBuilder.Append("~");
					// A missing value becomes "-1", which keeps every mailbox at exactly five
					// fields so a reader can split the reply by position.
					if (collection[i].Properties["DisplayName"].Value != null)
					{
						stringBuilder.Append(collection[i].Properties["DisplayName"].Value.ToString());
					}
					else
					{
						stringBuilder.Append("-1");
					}
					stringBuilder.Append("~");
					if (collection[i].Properties["LegacyDN"].Value != null)
					{
						stringBuilder.Append(collection[i].Properties["LegacyDN"].Value.ToString());
					}
					else
					{
						stringBuilder.Append("-1");
					}
					stringBuilder.Append("~");
					if (collection[i].Properties["TotalItemSize"].Value != null)
					{
						stringBuilder.Append(collection[i].Properties["TotalItemSize"].Value.ToString());
					}
					else
					{
						stringBuilder.Append("-1");
					}
					stringBuilder.Append("~");
					if (collection[i].Properties["ItemCount"].Value != null)
					{
						stringBuilder.Append(collection[i].Properties["ItemCount"].Value.ToString());
					}
					else
					{
						stringBuilder.Append("-1");
					}
					stringBuilder.Append("~");
					// Only the exact text "True" gives "true"; null and any other text give
					// "false".
					if (collection[i].Properties["IsArchiveMailbox"].Value != null)
					{
						if (collection[i].Properties["IsArchiveMailbox"].Value.ToString().Equals("True"))
						{
							stringBuilder.Append("true");
						}
						else
						{
							stringBuilder.Append("false");
						}
					}
					else
					{
						stringBuilder.Append("false");
					}
				}
			}
			pipeline.Stop();
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
		}
		if (success)
		{
			m_logger.info_msg($"Collect mailbox parameters: {stringBuilder}");
			return stringBuilder.ToString();
		}
		return construct_error_message();
	}

	/// <summary>
	/// Always answers "ps_call_success~ps_true" or "ps_call_success~ps_false". The group and role
	/// collection below runs outside the try, so a directory failure there throws to the caller.
	/// Only the scoring step is caught.
	/// </summary>
	public string has_extended_capabilities(string msg_parms)
	{
		m_logger.info_msg("+++ has_extended_capabilities");
		// Under the SYSTEM account the directory lookups are skipped and the user is reported as
		// lacking capabilities.
		if (WindowsIdentity.GetCurrent().IsSystem)
		{
			StringBuilder stringBuilder = new StringBuilder("ps_call_success");
			m_logger.info_msg("Process is started under System account, continuing as NOT having extended capabilites.");
			stringBuilder.Append("~");
			stringBuilder.Append("ps_false");
			return stringBuilder.ToString();
		}
		// Backup Operators is matched both by its local display name and by its SID string, so the
		// test works whatever language the name is in.
		SecurityIdentifier backup_operators = new SecurityIdentifier(WellKnownSidType.BuiltinBackupOperatorsSid, null);
		string backup_operators_sid = backup_operators.ToString();
		string backup_operators_name = backup_operators.Translate(typeof(NTAccount)).ToString();
		// The translated account reads "DOMAIN\name"; everything up to and including the backslash
		// is removed. When there is no backslash, IndexOf gives -1, plus 1 gives 0, and nothing is
		// removed.
		int name_start = backup_operators_name.IndexOf('\\') + 1;
		backup_operators_name = backup_operators_name.Remove(0, name_start);
		m_logger.info_msg($"BuiltinBackupOperatorsSid: {backup_operators}");
		m_logger.info_msg($"Backup Operator name is {backup_operators_name}");
		List<string> groups = new List<string>();
		List<string> roles = new List<string>();
		string user_path = "LDAP://" + UserPrincipal.Current.DistinguishedName;
		m_logger.info_msg($"DistinguishedName: {user_path}");
		// This SID path is only logged and is not used for any lookup.
		string user_sid_path = "LDAP://" + UserPrincipal.Current.Sid;
		m_logger.info_msg($"UserPrincipal SID: {user_sid_path}");
		foreach (string group_dn in new DirectorySearcher(new DirectoryEntry(user_path)).FindOne().Properties["memberOf"])
		{
			m_logger.info_msg($"Member of: {group_dn}");
			DirectoryEntry group = new DirectoryEntry("LDAP://" + group_dn);
			m_logger.info_msg($"Group name: {group.Name}");
			// A group entry's Name looks like "CN=Exchange Servers"; cutting up to the last '='
			// leaves "Exchange Servers".
			name_start = group.Name.LastIndexOf('=') + 1;
			string group_name = group.Name.Remove(0, name_start);
			groups.Add(group_name);
			// For the role group, each msExchUserBL back-link leads to a role assignment, and each
			// of its msExchRoleLink values leads to a role whose name is added to roles.
			if (string.Compare(group_name, "Garladex Roles", StringComparison.OrdinalIgnoreCase) == 0)
			{
				foreach (string role_assignment in new DirectorySearcher(group).FindOne().Properties["msExchUserBL"])
				{
					m_logger.info_msg($"Role Assignment: {role_assignment}");
					foreach (string role_dn in new DirectorySearcher(new DirectoryEntry("LDAP://" + role_assignment)).FindOne().Properties["msExchRoleLink"])
					{
						m_logger.info_msg($"Role: {role_dn}");
						DirectoryEntry role_entry = new DirectoryEntry("LDAP://" + role_dn);
						roles.Add(role_entry.Name.Remove(0, role_entry.Name.LastIndexOf('=') + 1));
					}
				}
			}
			// Each group is added twice, once by name and once as its SID string; the scoring loop
			// below can match either form.
			SecurityIdentifier group_sid = new SecurityIdentifier((byte[])group.Properties["objectSid"][0], 0);
			m_logger.info_msg($"Group SID: {group_sid}");
			groups.Add(group_sid.ToString());
		}
		string exchange_version = msg_parms;
		m_logger.info_msg("Exchange version parameter: " + msg_parms);
		// When no version is passed ("ps_null_value" or empty), the value recorded by
		// init_exchange is used. Any unrecognised value, PS_NOT_KNOWN included, falls back to the
		// 2007 rule.
		if (msg_parms == "ps_null_value" || string.IsNullOrEmpty(msg_parms))
		{
			switch (m_exchange_version)
			{
			case PS_EXCHANGE_VERSION.PS_EXCHANGE_2007:
				exchange_version = "ps_exchange_2007";
				break;
			case PS_EXCHANGE_VERSION.PS_EXCHANGE_2010:
				exchange_version = "ps_exchange_2010";
				break;
			case PS_EXCHANGE_VERSION.PS_EXCHANGE_2013:
				exchange_version = "ps_exchange_2013";
				break;
			default:
				exchange_version = "ps_exchange_2007";
				break;
			}
			m_logger.info_msg("Exchange version set to " + exchange_version);
		}
		bool success = true;
		bool has_capabilities = false;
		m_errors.Clear();
		try
		{
			// Each recognised group ORs its own bit into score, so repeated or duplicate groups
			// leave it unchanged.
			int score = 0;
			if (is_parent_child_domain())
			{
				// -1 has every bit set, and OR keeps it at -1, so every mask test below passes:
				// (-1 & 0x16) == 22.
				score = -1;
				m_logger.info_msg("In a child domain context - bypassing check for group memberships.");
			}
			foreach (string group_name in groups)
			{
				if (string.Compare(group_name, "Garladex Roles", StringComparison.OrdinalIgnoreCase) == 0)
				{
					// One bit per required role name; names not in the list are ignored.
					int role_mask = 0;
					foreach (string role_name in roles)
					{
						if (string.Compare(role_name, "Database Copies", StringComparison.OrdinalIgnoreCase) == 0)
						{
							role_mask |= 1;
						}
						else if (string.Compare(role_name, "Databases", StringComparison.OrdinalIgnoreCase) == 0)
						{
							role_mask |= 2;
						}
						else if (string.Compare(role_name, "Disaster Recovery", StringComparison.OrdinalIgnoreCase) == 0)
						{
							role_mask |= 4;
						}
						else if (string.Compare(role_name, "Mail Recipient Creation", StringComparison.OrdinalIgnoreCase) == 0)
						{
							role_mask |= 8;
						}
						else if (string.Compare(role_name, "Mail Recipients", StringComparison.OrdinalIgnoreCase) == 0)
						{
							role_mask |= 0x10;
						}
						else if (string.Compare(role_name, "View-Only Configuration", StringComparison.OrdinalIgnoreCase) == 0)
						{
							role_mask |= 0x20;
						}
						else if (string.Compare(role_name, "View-Only Recipients", StringComparison.OrdinalIgnoreCase) == 0)
						{
							role_mask |= 0x40;
						}
					}
					// Garladex Roles counts only when all seven roles are linked (bits 0x01..0x40
					// = 127). Six of seven leaves the score unchanged.
					if ((role_mask & 0x7F) == 127)
					{
						score |= 1;
						m_logger.info_msg("   Adding: Garladex Roles (" + 1 + ") = " + score);
					}
					else
					{
						m_logger.info_msg("   Skip adding Garladex Roles: required roles (" + 127 + ") are not assigned (" + role_mask + ")");
					}
				}
				else if (string.Compare(group_name, backup_operators_name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					score |= 2;
					m_logger.info_msg("   Adding: Backup Operators (" + 2 + ") = " + score);
				}
				else if (string.Compare(group_name, backup_operators_sid, StringComparison.OrdinalIgnoreCase) == 0)
				{
					score |= 2;
					m_logger.info_msg("   Adding: Backup Operators via SID (" + 2 + ") = " + score);
				}
				else if (string.Compare(group_name, "Exchange Organization Administrators", StringComparison.OrdinalIgnoreCase) == 0)
				{
					score |= 4;
					m_logger.info_msg("   Adding: Exchange Organization Administrators (" + 4 + ") = " + score);
				}
				else if (string.Compare(group_name, "Organization Management", StringComparison.OrdinalIgnoreCase) == 0)
				{
					score |= 8;
					m_logger.info_msg("   Adding: Organization Management (" + 8 + ") = " + score);
				}
				else if (string.Compare(group_name, "Exchange Servers", StringComparison.OrdinalIgnoreCase) == 0)
				{
					score |= 0x10;
					m_logger.info_msg("   Adding: Exchange Servers (" + 16 + ") = " + score);
				}
				else if (string.Compare(group_name, "Exchange Trusted Subsystem", StringComparison.OrdinalIgnoreCase) == 0)
				{
					score |= 0x20;
					m_logger.info_msg("   Adding: Exchange Trusted Subsystem (" + 32 + ") = " + score);
				}
			}
			// Worked example: Organization Management, Exchange Servers and Exchange Trusted
			// Subsystem give 8 + 16 + 32 = 56, which passes for 2010 or 2013. Under the 2007 rule,
			// 56 & 0x16 is 16, not 22, so it fails.
			m_logger.info_msg("   Checking mask: " + score + ", Exchange version: " + exchange_version);
			// Passing needs a whole set of bits, not any one of them. For 2007, 0x16 (22) is
			// Backup Operators(2) + Exchange Organization Administrators(4) + Exchange
			// Servers(0x10). Otherwise any of three sets passes: 0x1A (26) is 2+8+0x10, 0x38 (56)
			// is Organization Management(8) + Exchange Servers(0x10) + Exchange Trusted
			// Subsystem(0x20), and 0x31 (49) is Garladex Roles(1) + 0x10 + 0x20.
			if ((exchange_version == "ps_exchange_2007") ? ((score & 0x16) == 22) : ((score & 0x1A) == 26 || (score & 0x38) == 56 || (score & 0x31) == 49))
			{
				has_capabilities = true;
				m_logger.info_msg($"   HAS capabilites, score = {score}");
			}
			else
			{
				m_logger.info_msg($"   DOES NOT HAVE capabilites, score = {score}");
			}
		}
		catch (Exception ex)
		{
			m_logger.info_msg("Exception occurred, continuing as NOT having extended capabilites");
			m_logger.info_msg(ex.Message);
			has_capabilities = false;
			// success is never false here, so this method always answers
			// "ps_call_success~ps_true|ps_false" and never builds an error reply.
			success = true;
		}
		m_logger.info_msg("--- has_extended_capabilities");
		if (success)
		{
			StringBuilder stringBuilder = new StringBuilder("ps_call_success");
			stringBuilder.Append("~");
			stringBuilder.Append(has_capabilities ? "ps_true" : "ps_false");
			return stringBuilder.ToString();
		}
		return construct_error_message();
	}

	/// <summary>
	/// The "ps_exchange_2010" and "ps_exchange_2013" tags are handed to init_exchange_remote, and
	/// its reply is returned as is. "ps_exchange_2007" loads the Exchange admin snap-in into a
	/// local runspace. Any other value fails with a message, and an exception becomes
	/// "ps_call_fail~" plus its message.
	/// </summary>
	public string init_exchange(string msg_parms)
	{
		m_logger.info_msg("+++ init_exchange");
		string result = "ps_call_fail";
		try
		{
			if (msg_parms != "ps_exchange_2010" && msg_parms != "ps_exchange_2013")
			{
				if (msg_parms != "ps_exchange_2007")
				{
					result = "ps_call_fail~Cannot initialize PowerShell, unknown Exchange version specified";
					return result;
				}
				// The version is recorded before the snap-in and runspace steps, so it stays 2007
				// even if opening the runspace then throws.
				m_exchange_version = PS_EXCHANGE_VERSION.PS_EXCHANGE_2007;
				m_rs_config = RunspaceConfiguration.Create();
				m_psinfo = m_rs_config.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out _);
				m_run_space = RunspaceFactory.CreateRunspace(m_rs_config);
				m_run_space.Open();
				result = "ps_call_success";
			}
			else
			{
				return init_exchange_remote(msg_parms);
			}
		}
		catch (Exception ex)
		{
			result = "ps_call_fail~" + ex.Message;
		}
		m_logger.info_msg("--- init_exchange");
		return result;
	}

	/// <summary>
	/// Looks for the lower-cased node name among each clustered mailbox server's operational
	/// machines. It replies "ps_call_success~&lt;ps_true|ps_false&gt;~&lt;identity&gt;". A cmdlet
	/// error still yields a success reply with ps_false, because success is set after the check.
	/// Only an exception gives a fail reply.
	/// </summary>
	public string is_ccr_active_node(string msg_parms)
	{
		string node_name = msg_parms.ToLower();
		string evs = "ps_null_value";
		m_errors.Clear();
		bool success = false;
		bool is_active = false;
		bool is_passive = false;
		try
		{
			using Pipeline pipeline = m_run_space.CreatePipeline();
			m_logger.info_msg("Command = Get-ClusteredMailboxServerStatus");
			Command command = new Command("Get-ClusteredMailboxServerStatus");
			pipeline.Commands.Add(command);
			Collection<PSObject> collection = pipeline.Invoke();
			// The reply's third field holds the Identity of the server whose list names the node,
			// else of the last status object read, or "ps_null_value" when none was read.
			if (check_invoke(pipeline))
			{
				// The outer loop stops as soon as the node is found active or passive, so evs
				// keeps the identity of the server that lists it.
				for (int i = 0; i < collection.Count && !is_active && !is_passive; i++)
				{
					evs = collection[i].Properties["Identity"].Value.ToString();
					string[] machines = (string[])collection[i].Properties["OperationalMachines"].Value;
					for (int j = 0; j < machines.Length; j++)
					{
						string machine = machines[j].ToLower();
						m_logger.info_msg($"    server_name = {node_name}, node_info {j} = {machine}");
						// An entry with no '<' that equals the server is passive and ends the scan.
						// Otherwise the text before '<' is the node and the text after it must
						// contain "active".
						int state_start = machine.IndexOf('<');
						// For the entry "nodea <active>" with node "nodea", '<' is at 6, the
						// trimmed prefix "nodea" matches, and the remainder "active>" contains
						// "active".
						if (state_start == -1)
						{
							if (node_name == machine)
							{
								m_logger.info_msg($"    {node_name} is passive");
								is_passive = true;
								break;
							}
							continue;
						}
						if (node_name != machine.Substring(0, state_start).Trim())
						{
							continue;
						}
						if (machine.Substring(state_start + 1).Contains("active"))
						{
							is_active = true;
							m_logger.info_msg($"    {node_name} is active, evs is {evs}");
							break;
						}
					}
				}
			}
			pipeline.Stop();
			success = true;
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
		}
		if (success)
		{
			StringBuilder stringBuilder = new StringBuilder("ps_call_success");
			stringBuilder.Append("~");
			stringBuilder.Append(is_active ? "ps_true" : "ps_false");
			stringBuilder.Append("~");
			stringBuilder.Append(evs);
			return stringBuilder.ToString();
		}
		return construct_error_message();
	}

	/// <summary>
	/// Writes the given name as a banner in the log and always succeeds.
	/// </summary>
	public string set_process_name(string msg_parms)
	{
		m_logger.info_msg($"*** PROCESS: {msg_parms} ***");
		return "ps_call_success";
	}

	/// <summary>
	/// The user must be a domain administrator. When msg_parms parses to 14 or more, they must also
	/// belong to Organization Management. The reply is
	/// "ps_call_success~&lt;ps_true|ps_false&gt;~&lt;reason&gt;", where the reason is "ps_true" on
	/// a pass. The catch also sets success, so no path returns a fail reply.
	/// </summary>
	public unsafe string validate_configurator(string msg_parms)
	{
		m_logger.info_msg("+++ validate_configurator");
		bool success = true;
		bool passed = true;
		string reason = "ps_true";
		m_errors.Clear();
		try
		{
			m_logger.info_msg("  Checking for Domain Administrator rights");
			if (!is_domain_admin())
			{
				m_logger.error_msg("Current user is not a Domain Administrator.");
				throw new Exception("Current user is not a Domain Administrator.");
			}
			// atoi needs a null-terminated unmanaged ANSI copy of the string; the copy is freed as
			// soon as the number is read.
			sbyte* ptr = (sbyte*)Marshal.StringToHGlobalAnsi(msg_parms).ToPointer();
			int version = atoi(ptr);
			Marshal.FreeHGlobal(new IntPtr(ptr));
			if (version >= 14)
			{
				m_logger.info_msg("  Checking for Organization Management permissions");
				List<string> groups = new List<string>();
				// A negative count from get_users_groups is turned into an exception, which the
				// catch reports as a failed check with that message.
				if (get_users_groups(groups) < 0)
				{
					throw new Exception("Unable to obtain group memberships.");
				}
				// Only reached for versions of 14 or more; below that, passing the domain
				// administrator test alone is enough.
				passed = false;
				foreach (string group in groups)
				{
					m_logger.info_msg("    " + group);
					if (string.Compare(group, "Organization Management", StringComparison.OrdinalIgnoreCase) == 0)
					{
						passed = true;
						m_logger.info_msg("   User has Organization Management");
						break;
					}
				}
				if (!passed)
				{
					reason = "Current user does not have Organization Management group membership.";
					m_logger.info_msg("   " + reason);
				}
			}
		}
		catch (Exception ex)
		{
			m_logger.info_msg("Exception occurred, continuing as NOT having required capabilites");
			m_logger.info_msg(ex.Message);
			reason = ex.Message;
			passed = false;
			success = true;
		}
		m_logger.info_msg("--- validate_configurator");
		if (success)
		{
			StringBuilder stringBuilder = new StringBuilder("ps_call_success");
			stringBuilder.Append("~");
			stringBuilder.Append(passed ? "ps_true" : "ps_false");
			stringBuilder.Append("~");
			stringBuilder.Append(reason);
			return stringBuilder.ToString();
		}
		return construct_error_message();
	}

	/// <summary>
	/// msg_parms must hold server, user name and password as three '~' fields. The script finds the
	/// server's OWA internal URL, loads the logon page and posts the credentials. If a language
	/// form follows, it posts a fixed locale and time zone.
	/// </summary>
	public string userLoginToExch2013(string msg_parms)
	{
		List<string> fields = new List<string>(msg_parms.Split('~'));
		string server = fields[0];
		string username = fields[1];
		string password = fields[2];
		m_errors.Clear();
		bool success = false;
		try
		{
			using Pipeline pipeline = m_run_space.CreatePipeline();
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("param($server, $username, $password)\r\n");
			stringBuilder.Append("$uri=(get-owavirtualdirectory -Server $server");
			stringBuilder.Append(").InternalUrl.AbsoluteUri\r\n");
			stringBuilder.Append("$r=Invoke-WebRequest $uri -SessionVariable owa\r\n");
			stringBuilder.Append("if($r.forms[0].id -eq \"logonForm\"){\r\n");
			stringBuilder.Append("$form=$r.Forms[0]\r\n");
			stringBuilder.Append("$Form.fields.username=$username");
			stringBuilder.Append("\r\n$form.Fields.password=$password");
			stringBuilder.Append("\r\n$authpath=\"$uri/auth/owaauth.dll\"\r\n");
			stringBuilder.Append("$r=Invoke-WebRequest -Uri $authpath -WebSession $owa -Method POST -Body $form.Fields\r\n");
			stringBuilder.Append("if($r.forms[0].id -eq \"lngfrm\"){\r\n");
			stringBuilder.Append("$form=$r.Forms[0]\r\n");
			stringBuilder.Append("$form.Fields.add(\"lcid\",\"");
			stringBuilder.Append("1033");
			stringBuilder.Append("\")\r\n$form.Fields.add(\"tzid\",\"");
			stringBuilder.Append("Pacific Standard Time");
			stringBuilder.Append("\")\r\n$langpath=\"$uri/lang.owa\"\r\n");
			stringBuilder.Append("$r=Invoke-WebRequest -Uri $langpath -WebSession $owa -Method $form.Method -Body $form.fields\r\n");
			stringBuilder.Append("}\r\n");
			stringBuilder.Append("} else {\r\nWrite-Warning \"Cannot login with the $username");
			stringBuilder.Append(" to the OWA page.\"\r\n}\r\n");
			// The three values are bound as script parameters instead of being pasted into the
			// script text, so characters in them cannot change the script.
			Command command = new Command(stringBuilder.ToString(), isScript: true);
			command.Parameters.Add("server", server);
			command.Parameters.Add("username", username);
			command.Parameters.Add("password", password);
			pipeline.Commands.Add(command);
			pipeline.Invoke();
			// The reply depends only on whether the error stream holds a record; the script's
			// output and the warning branch are not examined.
			success = check_invoke(pipeline);
			pipeline.Stop();
		}
		catch (Exception ex)
		{
			process_error(ex);
			success = false;
		}
		if (success)
		{
			return "ps_call_success";
		}
		return construct_error_message();
	}

	/// <summary>
	/// Each overload turns a null-terminated byte string into the parameter name and adds the value
	/// under it. This overload takes a PSObject value.
	/// </summary>
	private unsafe void add_parameter(Command cmd, sbyte* parm_name, PSObject object_parm)
	{
		string name = new string(parm_name);
		cmd.Parameters.Add(name, object_parm);
	}

	private unsafe void add_parameter(Command cmd, sbyte* parm_name, string string_parm)
	{
		string name = new string(parm_name);
		cmd.Parameters.Add(name, string_parm);
	}

	/// <summary>
	/// The value is also a null-terminated byte string and is converted the same way as the name.
	/// </summary>
	private unsafe void add_parameter(Command cmd, sbyte* parm_name, sbyte* char_parm)
	{
		string name = new string(parm_name);
		cmd.Parameters.Add(name, new string(char_parm));
	}

	private unsafe void add_parameter(Command cmd, sbyte* parm_name, [MarshalAs(UnmanagedType.U1)] bool bool_value)
	{
		string name = new string(parm_name);
		cmd.Parameters.Add(name, bool_value);
	}

	/// <summary>
	/// Returns false whenever the pipeline's error stream holds any record. Only the first record
	/// is read, logged and added to m_errors; later records are left unread.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	private bool check_invoke(Pipeline pipeline)
	{
		if (pipeline.Error.Count > 0)
		{
			object error = pipeline.Error.Read();
			if (error != null)
			{
				// Error records from the pipeline arrive wrapped in a PSObject, so the ErrorRecord
				// is taken from its BaseObject.
				ErrorRecord errorRecord = (ErrorRecord)((PSObject)error).BaseObject;
				m_errors.Add(errorRecord.Exception.Message);
				m_logger.info_msg("ERROR: " + errorRecord.Exception.Message);
				m_logger.info_msg("ERROR: Category Info: " + errorRecord.CategoryInfo);
				m_logger.info_msg("ERROR: Fully Qualified Error Id: " + errorRecord.FullyQualifiedErrorId);
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Builds "ps_call_fail~msg1~msg2" in list order; an empty list gives just "ps_call_fail".
	/// </summary>
	private string construct_error_message()
	{
		StringBuilder stringBuilder = new StringBuilder("ps_call_fail");
		int index = 0;
		if (0 < m_errors.Count)
		{
			while (true)
			{
				stringBuilder.Append("~");
				stringBuilder.Append(m_errors[index]);
				if (++index >= m_errors.Count)
				{
					break;
				}
			}
		}
		// A reply of 1024 characters or more is cut to 1016 and given "...", so a 1500-character
		// reply becomes 1019 characters.
		if (stringBuilder.Length >= 1024)
		{
			stringBuilder.Length = 1016;
			stringBuilder.Append("...");
		}
		m_logger.info_msg("... Error message: " + stringBuilder);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Adds the command, invokes it, checks the error stream and stops the pipeline: the same
	/// sequence the cmdlet methods write out inline.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	private bool invoke_command(Pipeline pipeline, Command ps_command)
	{
		pipeline.Commands.Add(ps_command);
		pipeline.Invoke();
		bool result = check_invoke(pipeline);
		pipeline.Stop();
		return result;
	}

	/// <summary>
	/// Adds the exception's message and stack trace to m_errors, then one "Key: ... :: Value: ..."
	/// line for each entry in ex.Data. A fail reply built after an exception therefore carries at
	/// least two fields.
	/// </summary>
	private void process_error(Exception ex)
	{
		m_logger.error_msg(ex.Message);
		m_logger.error_msg(ex.StackTrace);
		m_errors.Add(ex.Message);
		m_errors.Add(ex.StackTrace);
		IDictionaryEnumerator enumerator = ex.Data.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				DictionaryEntry dictionaryEntry = (DictionaryEntry)enumerator.Current;
				string entry_text = $"Key: {dictionaryEntry.Key} :: Value: {dictionaryEntry.Value} ";
				m_errors.Add(entry_text);
				m_logger.error_msg(entry_text);
			}
		}
		finally
		{
			IDisposable disposable;
			if ((disposable = enumerator as IDisposable) != null)
			{
				disposable.Dispose();
			}
		}
	}

	/// <summary>
	/// Builds the Domain Admins SID for the domain named in this machine's IP settings and tests
	/// the current token for it. Lookup failures throw to the caller, and validate_configurator
	/// catches them.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	private bool is_domain_admin()
	{
		string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
		DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, domainName);
		DirectoryEntry directoryEntry = Domain.GetDomain(context).GetDirectoryEntry();
		SecurityIdentifier domainSid = new SecurityIdentifier((byte[])directoryEntry.Properties["objectSid"].Value, 0);
		SecurityIdentifier domain_admins = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid);
		WindowsIdentity current = WindowsIdentity.GetCurrent();
		WindowsPrincipal windowsPrincipal = new WindowsPrincipal(current);
		return windowsPrincipal.IsInRole(domain_admins);
	}

	/// <summary>
	/// Only the managed runspace is released, and only when called from Dispose().
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			close_runspace();
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		// No finalizer is declared in this class, so this call has no effect beyond the standard
		// dispose pattern.
		GC.SuppressFinalize(this);
	}
}
