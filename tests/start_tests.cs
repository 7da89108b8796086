/*
 * Checks start-up behaviour: a debug file switches on the log, and each failing request gets one
 * fail line.
 */
using System.IO;
using Xunit;

public class start_tests
{
	[Fact]
	public void set_process_name_answers_success_and_debug_file_switches_on_the_log()
	{
		string folder = ps_exec_process.new_folder();
		// Off Windows, a path beginning C:\ isn't rooted and backslash is no separator, so
		// Path.Combine yields one file with that literal name inside the working folder. The log
		// below is found the same way.
		File.WriteAllText(Path.Combine(folder, @"C:\STF\BIN\COMMAND_FROM_STF_c.cmd"), "   --debug\n");

		Assert.Equal(new[] { "ps_call_success" }, ps_exec_process.run_in(folder, null, null, "set_process_name~parent"));
		string log = File.ReadAllText(Path.Combine(folder, @"C:\STF\LOG\ps_exec.log"));
		Assert.Contains("----- START ps_exec", log);
		Assert.Contains("*** PROCESS: parent ***", log);
		Assert.Contains("----- END ps_exec", log);
	}

	[Fact]
	public void without_the_debug_file_no_log_is_written()
	{
		string folder = ps_exec_process.new_folder();
		ps_exec_process.run_in(folder, null, null, "set_process_name~parent");
		Assert.False(File.Exists(Path.Combine(folder, @"C:\STF\LOG\ps_exec.log")));
	}

	[Fact]
	public void failing_requests_answer_one_fail_line_each()
	{
		// Covers an unknown call, a copy_mailbox with one field where the exchange tests pass
		// four, an unknown Exchange version, and a session that can't be opened.
		string[] replies = ps_exec_process.run("no_such_call~x", "copy_mailbox~only_one", "init_exchange~ps_exchange_2999", "init_exchange~ps_exchange_2013");

		Assert.Equal(4, replies.Length);
		Assert.StartsWith("ps_call_fail~", replies[0]);
		Assert.Contains("no_such_call", replies[0]);
		Assert.StartsWith("ps_call_fail~", replies[1]);
		Assert.Equal("ps_call_fail~Cannot initialize PowerShell, unknown Exchange version specified", replies[2]);
		// The remote session needs WSMan, which PowerShell 7 on Linux lacks.
		Assert.StartsWith("ps_call_fail~", replies[3]);
		Assert.Contains("WSMan", replies[3]);
	}
}
