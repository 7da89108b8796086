/*
 * Keeps an optional append-only log for the running executable, switched on only when
 * C:\STF\BIN\COMMAND_FROM_STF_c.cmd has a line starting with --debug. The constructor reads that
 * file, opens C:\STF\LOG\<exe base>.log for appending and writes a flushed START banner. The three
 * public message methods pass through print_msg, which writes a timestamped line only while the
 * writer is open. Dispose writes an END banner and closes the writer, after which messages are
 * dropped. Message lines are not flushed one by one, so they reach disk when the buffer fills or
 * on Close.
 */
using System;
using System.Diagnostics;
using System.IO;

using System.Runtime.InteropServices; // for [MarshalAs(UnmanagedType.U1)]

//====================================================================================================================================================
class ps_log : IDisposable
      //=============================
{
    /// <summary>
    /// Stays null whenever logging is off; print_msg treats a non-null writer as the real on
    /// switch.
    /// </summary>
    private StreamWriter m_log_file;

    private string m_exe_name;
    /// <summary>
    /// Starts true and turns false when the debug flag is absent or the open fails. It stays true
    /// when the command file is missing, but the writer is then null.
    /// </summary>
    private Boolean m_is_valid;

    //====================================================================================================================================================
    public ps_log()
    //=============
    {
        m_log_file = null;
        m_exe_name = null;

        string exe_file_name = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // The log name comes from the assembly path, so C:\apps\tool.exe gives "tool", then
        // "tool.log".
        string log_file_name = Path.ChangeExtension(Path.GetFileNameWithoutExtension(exe_file_name), ".log");

        //  initialize the local variables of our class
        m_is_valid = true;

        // The banner and line name come from the process's main module, which can differ from the
        // assembly name when another host loads this code.
        m_exe_name = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);

        // check if there is a file COMMAND_FROM_STF_c.cmd.
        // if yes, search it for lines that contain --debug with any number of preceding blank spaces.
        // if found , turn on logging to file LOG\*.log where * is the base of the name of the executable.

        string debug_flag_test_file_name = @"C:\STF\BIN\COMMAND_FROM_STF_c.cmd";

        // With no command file nothing is opened, so every later message is silently skipped.
        if (File.Exists(debug_flag_test_file_name))
        {
            m_is_valid = is_debug_flag_on(debug_flag_test_file_name);
            if (m_is_valid)
            {
                // This call is outside the try, so an error creating the folder escapes from the
                // constructor.
                Directory.CreateDirectory(@"C:\STF\LOG");
                try
                {
                    string log_full_file_name;

                    log_full_file_name = @"C:\STF\LOG\" + log_file_name;
                    // The true argument appends, so successive runs add to the same file.
                    m_log_file = new StreamWriter(log_full_file_name, true);
                }
                catch (IOException e)
                {
                    // A failed open leaves an inert logger whose messages go nowhere. Only the
                    // console shows the reason.
                    Console.WriteLine(e.Message);
                    m_log_file = null;
                    m_is_valid = false;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    m_log_file = null;
                    m_is_valid = false;
                }


                if (m_log_file != null)
                {
                    System.DateTime now = DateTime.Now;
                    m_log_file.WriteLine("--------------------------------------------------------------------------------------------------------");
                    m_log_file.WriteLine(string.Format("----- START {0} {1} ", m_exe_name, now));
                    m_log_file.WriteLine("--------------------------------------------------------------------------------------------------------");
                    // Flushing here puts the START banner on disk even if the process ends without
                    // Dispose.
                    m_log_file.Flush();
                }
            }
        }
    }

    //====================================================================================================================================================
    void cleanup()
    //============
    {
        if (m_log_file != null)
        {
            m_log_file.WriteLine("--------------------------------------------------------------------------------------------------------");
            System.DateTime now = DateTime.Now;
            m_log_file.WriteLine(string.Format("----- END {0} {1} ", m_exe_name, now));
            m_log_file.WriteLine("--------------------------------------------------------------------------------------------------------");
            // The END banner must be written before Close, because closing flushes and releases
            // the file. The writer is then dropped, so a second Dispose or a later message writes
            // nothing.
            m_log_file.Close();
            m_log_file = null;
        }
    }

    //====================================================================================================================================================
    public void error_msg(string msg)
    //====================
    {
        // The three public message methods differ only in the level text handed to print_msg.
        print_msg("ERROR <0000>:",msg);
    }

    //====================================================================================================================================================
    public void info_msg(string msg)
    //================================
    {
        print_msg("Info <0000>:",msg);
    }

    //====================================================================================================================================================
    public void warning_msg(string msg)
    //================================
    {
        print_msg("Warning <0000>:",msg);
    }

    //====================================================================================================================================================
    [return: MarshalAs(UnmanagedType.U1)]
    private Boolean is_debug_flag_on(string cmd_file_name)
    //====================================================
    {
        StreamReader reader;
        Boolean return_status = false;

        // Rechecks existence so the method works on its own and returns false without throwing.
        if (File.Exists(cmd_file_name) == false)
        {
            return false;
        }

        try
        {
            reader = new StreamReader(cmd_file_name);
            while (reader.Peek() >= 0)
            {
                // Only spaces are trimmed and the match is by prefix, ignoring case. "   --DEBUG
                // x" and "--debugger" match, but "\t--debug" and "x --debug" do not.
                string token = reader.ReadLine().TrimStart(new Char[] { ' ' });
                if (token.StartsWith("--debug", StringComparison.OrdinalIgnoreCase))
                {
                    return_status = true;
                    break;
                }
            }
            reader.Close();
        }
        catch (Exception e)
        {
            // Any read error counts as "flag off", so logging stays disabled.
            return_status = false;
            Console.WriteLine(e.Message);
        }
        return return_status;
    }

    //====================================================================================================================================================
    private void print_msg(string level, string msg)
    //==============================================
    {
        DateTime now;
        string now_str;

        // m_log_file is null when there is no command file, no debug flag, the open failed, or after
        // Dispose.
        if ((m_is_valid == true) && (m_log_file != null))
        {
            now = DateTime.Now;
            // FFF leaves out trailing zeros in the fraction, so .500 seconds prints as .5.
            now_str = now.ToString("yyyy-MM-dd HH:mm:ss.FFF");
            {
                // The level text already ends in a colon, so a line reads like "<time> tool Info
                // <0000>:: text".
                m_log_file.WriteLine(String.Format("{0} {1} {2}: {3}", now_str, m_exe_name, level, msg));
            }
        }
    }
    //====================================================================================================================================================
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
    //============================
	{
        // flush out the log and close it.
		if (disposing)
        {
            // free mangaged resources
            cleanup();
        }
	}

    //====================================================================================================================================================
    public void Dispose()
    //===================
	{
		// Passing true is the only path that runs cleanup. The END banner and any buffered lines
		// reach the file only if Dispose is called, for example through a using block.
		Dispose(true);
        System.GC.SuppressFinalize(this);
	}


}
