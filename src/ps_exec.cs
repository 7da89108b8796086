using System;
using System.Runtime.InteropServices;

//====================================================================================================================================================
// The start of ps_exec: reads one request a line from standard input, "call~msg_parms", hands it to
// the ps_calls method of that name and writes its reply as one line to standard output.
class ps_exec
{
	static void Main()
	{
		// atoi is imported from msvcrt.dll, which only Windows has; elsewhere the C library serves it.
		NativeLibrary.SetDllImportResolver(typeof(ps_exec).Assembly, (name, assembly, path) =>
			(NativeLibrary.TryLoad(name, assembly, path, out IntPtr handle) || name != "msvcrt.dll") ? handle : NativeLibrary.Load("libc.so.6"));

		using (ps_log logger = new ps_log())
		using (ps_calls calls = new ps_calls(logger))
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				int separator = line.IndexOf('~');
				string name = (separator < 0) ? line : line.Substring(0, separator);
				string msg_parms = (separator < 0) ? string.Empty : line.Substring(separator + 1);
				string reply;
				try
				{
					reply = call(calls, name, msg_parms);
				}
				catch (Exception ex)
				{
					reply = "ps_call_fail~" + ex.Message;
				}
				// An error reply may hold a stack trace: its line breaks become spaces, so that every
				// reply stays one line.
				Console.WriteLine(reply.ReplaceLineEndings(" "));
			}
		}
	}

	static string call(ps_calls calls, string name, string msg_parms)
	{
		switch (name)
		{
		case "copy_mailbox": return calls.copy_mailbox(msg_parms);
		case "get_database_guid": return calls.get_database_guid(msg_parms);
		case "get_database_type": return calls.get_database_type(msg_parms);
		case "get_mailbox_dbname": return calls.get_mailbox_dbname(msg_parms);
		case "get_mailbox_guid_by_username": return calls.get_mailbox_guid_by_username(msg_parms);
		case "get_mailboxes": return calls.get_mailboxes(msg_parms);
		case "has_extended_capabilities": return calls.has_extended_capabilities(msg_parms);
		case "init_exchange": return calls.init_exchange(msg_parms);
		case "is_ccr_active_node": return calls.is_ccr_active_node(msg_parms);
		case "set_process_name": return calls.set_process_name(msg_parms);
		case "validate_configurator": return calls.validate_configurator(msg_parms);
		case "userLoginToExch2013": return calls.userLoginToExch2013(msg_parms);
		default: return "ps_call_fail~Unknown call: " + name;
		}
	}
}
