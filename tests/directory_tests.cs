/*
 * Runs one request per case in a fresh ps_exec process against a directory file that directory()
 * builds, and compares the single reply line. The theories vary the account's groups, how many
 * roles are linked and the account's SID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;

// has_extended_capabilities and validate_configurator, each against a small directory file of its own.
public class directory_tests
{
	/// <summary>
	/// directory() takes the first `roles` of these, so 6 leaves out View-Only Recipients.
	/// </summary>
	private static readonly string[] s_roles = { "Database Copies", "Databases", "Disaster Recovery", "Mail Recipient Creation", "Mail Recipients", "View-Only Configuration", "View-Only Recipients" };

	// The domain corp.example (or child.corp.example below it) with its groups, the role group
	// "Garladex Roles" linked to the first `roles` of the seven roles, and a logged-on account of
	// that SID (within the domain when it starts with '-') in the named groups.
	private static string directory(string domain, string account_sid, int roles, params string[] groups)
	{
		Dictionary<string, object> entries = new Dictionary<string, object>();
		string domain_dn = string.Join(",", domain.Split('.').Select(part => "DC=" + part));
		// Always written so that a child domain has a parent entry: for child.corp.example,
		// Domain.Parent looks up DC=corp,DC=example. For corp.example itself, the next line
		// overwrites this entry.
		entries["DC=corp,DC=example"] = new { objectSid = new[] { "S-1-5-21-10-20-30" } };
		// The domain SID ends in the length of the domain name: corp.example gives
		// S-1-5-21-10-20-12, and child.corp.example gives S-1-5-21-10-20-18.
		entries[domain_dn] = new { objectSid = new[] { "S-1-5-21-10-20-" + domain.Length } };
		string group_dn(string name) => "CN=" + name + ",CN=Users," + domain_dn;
		string[] names = { "Domain Admins", "Organization Management", "Exchange Organization Administrators", "Exchange Servers", "Exchange Trusted Subsystem", "Garladex Roles" };
		for (int i = 0; i < names.Length; i++)
		{
			// Domain Admins (i 0) gets the domain SID plus -512, the form that the
			// AccountDomainAdminsSid check builds. The other groups get -110 and their index, so
			// Organization Management in corp.example is S-1-5-21-10-20-12-1101.
			entries[group_dn(names[i])] = new Dictionary<string, string[]>
			{
				["sAMAccountName"] = new[] { names[i] },
				["objectSid"] = new[] { "S-1-5-21-10-20-" + domain.Length + (i == 0 ? "-512" : "-110" + i) },
				["msExchUserBL"] = s_roles.Take(roles).Select(role => "CN=" + role + ",CN=Role Assignments," + domain_dn).ToArray(),
			};
		}
		// A builtin SID with no msExchUserBL, so SID translation names it BUILTIN\Backup
		// Operators.
		entries[group_dn("Backup Operators")] = new { sAMAccountName = new[] { "Backup Operators" }, objectSid = new[] { "S-1-5-32-551" } };
		foreach (string role in s_roles)
		{
			entries["CN=" + role + ",CN=Role Assignments," + domain_dn] = new { msExchRoleLink = new[] { "CN=" + role + ",CN=Roles," + domain_dn } };
			// An object with no properties serializes to {}: the entry exists, so binding to it
			// succeeds, but every attribute reads as an empty list.
			entries["CN=" + role + ",CN=Roles," + domain_dn] = new { };
		}
		// With "-1000" and corp.example, the account SID is S-1-5-21-10-20-12-1000. memberOf
		// should name only groups built above, since a group with no entry matches no role.
		entries[group_dn("Account")] = new
		{
			objectSid = new[] { account_sid.StartsWith('-') ? "S-1-5-21-10-20-" + domain.Length + account_sid : account_sid },
			memberOf = groups.Select(group_dn).ToArray(),
		};
		return JsonSerializer.Serialize(new { loggedOn = group_dn("Account"), entries });
	}

	private static string call(string data, string request)
	{
		// Single fails the test unless exactly one reply line comes back.
		return ps_exec_process.run_in(ps_exec_process.new_folder(), "PS_EXEC_DIRECTORY_DATA", data, request).Single();
	}

	[Theory]
	[InlineData("ps_exchange_2013", 0, "ps_true", "Organization Management", "Exchange Servers", "Exchange Trusted Subsystem")]
	[InlineData("ps_exchange_2013", 0, "ps_false", "Organization Management", "Exchange Servers")]
	[InlineData("ps_exchange_2013", 7, "ps_true", "Garladex Roles", "Exchange Servers", "Exchange Trusted Subsystem")]
	[InlineData("ps_exchange_2013", 6, "ps_false", "Garladex Roles", "Exchange Servers", "Exchange Trusted Subsystem")]
	[InlineData("ps_exchange_2007", 0, "ps_true", "Backup Operators", "Exchange Organization Administrators", "Exchange Servers")]
	[InlineData("ps_exchange_2007", 0, "ps_false", "Organization Management", "Exchange Servers", "Exchange Trusted Subsystem")]
	public void has_extended_capabilities_needs_a_whole_group_set(string version, int roles, string answer, params string[] groups)
	{
		Assert.Equal("ps_call_success~" + answer, call(directory("corp.example", "-1000", roles, groups), "has_extended_capabilities~" + version));
	}

	[Fact]
	public void has_extended_capabilities_is_false_for_system_and_true_in_a_child_domain()
	{
		string system = directory("corp.example", "S-1-5-18", 0, "Organization Management", "Exchange Servers", "Exchange Trusted Subsystem");
		Assert.Equal("ps_call_success~ps_false", call(system, "has_extended_capabilities~ps_exchange_2013"));
		Assert.Equal("ps_call_success~ps_true", call(directory("child.corp.example", "-1000", 0), "has_extended_capabilities~ps_exchange_2013"));
	}

	/// <summary>
	/// Version 13 passes with Domain Admins alone. For 15, a missing Domain Admins membership is
	/// reported even when Organization Management is present.
	/// </summary>
	[Theory]
	[InlineData("15", "ps_call_success~ps_true~ps_true", "Domain Admins", "Organization Management")]
	[InlineData("15", "ps_call_success~ps_false~Current user does not have Organization Management group membership.", "Domain Admins")]
	[InlineData("13", "ps_call_success~ps_true~ps_true", "Domain Admins")]
	[InlineData("15", "ps_call_success~ps_false~Current user is not a Domain Administrator.", "Organization Management")]
	public void validate_configurator_checks_domain_admins_then_organization_management(string version, string reply, params string[] groups)
	{
		Assert.Equal(reply, call(directory("corp.example", "-1000", 0, groups), "validate_configurator~" + version));
	}
}
