using System;
using System.Diagnostics;
using System.IO;

// Starts the built ps_exec as its users do: one request a line on standard input, one reply a line
// on standard output.
internal static class ps_exec_process
{
	public static string new_folder()
	{
		return Directory.CreateTempSubdirectory("ps_exec_").FullName;
	}

	// Runs the requests in working_folder; where data is given, it is written to a file there that
	// the environment variable `variable` names.
	public static string[] run_in(string working_folder, string variable, string data, params string[] requests)
	{
		ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ps_exec"))
		{
			WorkingDirectory = working_folder,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		};
		if (data != null)
		{
			File.WriteAllText(Path.Combine(working_folder, "data.json"), data);
			info.Environment[variable] = Path.Combine(working_folder, "data.json");
		}
		using Process process = Process.Start(info);
		foreach (string request in requests)
		{
			process.StandardInput.WriteLine(request);
		}
		process.StandardInput.Close();
		string output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
	}

	public static string[] run(params string[] requests)
	{
		return run_in(new_folder(), null, null, requests);
	}
}
