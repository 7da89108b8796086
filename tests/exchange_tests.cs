/*
 * Each case starts its own ps_exec process and sends init_exchange before the request, so no
 * exchange state carries from one case to the next. The last test supplies its own data file
 * instead.
 */
using Xunit;

// The Exchange calls, after init_exchange~ps_exchange_2007, against the shipped exchange.json.
public class exchange_tests
{
	[Theory]
	[InlineData("get_database_guid~DB01", "ps_call_success~5f1c2a9e-3b7d-4e8a-9c41-0d2e6f8a1b37~ps_false")]
	[InlineData("get_database_type~RDB01", "ps_call_success~ps_true~ps_false")]
	[InlineData("get_mailbox_dbname~jsmith", "ps_call_success~DB01")]
	[InlineData("get_mailbox_guid_by_username~jsmith~x", "ps_call_success~0c9b8e71-2d4a-4f63-b5e8-71a2c6d9f041~ps_false")]
	[InlineData("get_mailboxes~DB01", "ps_call_success"
		+ "~John Smith~/o=Corp/ou=Exchange Administrative Group/cn=Recipients/cn=jsmith~120.5 MB (126,353,408 bytes)~1843~false"
		+ "~Mary Jones~/o=Corp/ou=Exchange Administrative Group/cn=Recipients/cn=mjones~48.2 MB (50,541,363 bytes)~612~false"
		+ "~Online Archive - John Smith~/o=Corp/ou=Exchange Administrative Group/cn=Recipients/cn=jsmith-archive~2.1 GB (2,254,857,830 bytes)~20417~true")]
	[InlineData("copy_mailbox~DB01~John Smith~mjones~Restored", "ps_call_success")]
	[InlineData("is_ccr_active_node~node1", "ps_call_success~ps_true~EVS01")]
	// Error paths: an unknown database, an ambiguous identity, a database with no mailboxes, a
	// passive node, a store mailbox that is not in the source database.
	[InlineData("get_database_guid~NODB", "ps_call_fail~The mailbox database 'NODB' couldn't be found.")]
	[InlineData("get_database_guid~*DB01", "ps_call_fail")]
	[InlineData("get_mailboxes~RDB01", "ps_call_success")]
	[InlineData("is_ccr_active_node~NODE2", "ps_call_success~ps_false~EVS01")]
	[InlineData("copy_mailbox~RDB01~John Smith~mjones~Restored", "ps_call_fail~The store mailbox in database 'RDB01', 'John Smith' couldn't be found.")]
	public void exchange_call_answers(string request, string reply)
	{
		// Array equality also requires exactly two reply lines, the first being the plain success
		// of init_exchange.
		Assert.Equal(new[] { "ps_call_success", reply }, ps_exec_process.run("init_exchange~ps_exchange_2007", request));
	}

	[Fact]
	public void data_file_named_by_the_variable_is_read_and_owa_login_fails_without_html_forms()
	{
		// A raw string literal: the indentation of the closing quotes is stripped from each line,
		// leaving one database, MINE, and one OWA directory on server OWA1.
		string data = """
			{"databases":[{"Name":"MINE","GUID":"11111111-2222-3333-4444-555555555555","Recovery":false}],"mailboxes":[],"clusters":[],
			 "owaVirtualDirectories":[{"Server":"OWA1","InternalUrl":"http://localhost:1/owa"}]}
			""";
		// All three requests go to one process, so get_database_guid and the login run in the
		// process that init_exchange set up.
		string[] replies = ps_exec_process.run_in(ps_exec_process.new_folder(), "PS_EXEC_EXCHANGE_DATA", data,
			"init_exchange~ps_exchange_2007", "get_database_guid~MINE", "userLoginToExch2013~OWA1~user~password");

		// replies[0], the answer to init_exchange, isn't checked. Getting the GUID of MINE back
		// shows that the file named by the variable was read.
		Assert.Equal("ps_call_success~11111111-2222-3333-4444-555555555555~ps_false", replies[1]);
		// Only the prefix is checked, because the rest is whatever message the exception carries.
		Assert.StartsWith("ps_call_fail~", replies[2]);
	}
}
