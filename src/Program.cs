/*
 * Uses a named mutex so that only one copy runs, then reads a UTF-8 PowerShell script from the
 * assembly's resources and runs it in a runspace on the calling STA thread. Records left in the
 * error stream go to a temp log, while exceptions thrown from Run reach Main's dialog.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;
using Microsoft.PowerShell;

internal static class Program
{
	[STAThread]
	private static void Main()
	{
		bool createdNew;
		// The mutex is created already owned and held for the whole using block, so a later launch
		// returns at once until this one ends.
		using (Mutex mutex = new Mutex(true, "EVNOREN_PC_Switch_Single", out createdNew))
		{
			if (!createdNew)
			{
				return;
			}

			try
			{
				Run();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "EVNOREN PC Switch", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}

	private static void Run()
	{
		Assembly assembly = Assembly.GetExecutingAssembly();
		string script;
		using (Stream stream = assembly.GetManifestResourceStream("PC-Switch.ps1"))
		using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
		{
			script = reader.ReadToEnd();
		}

		InitialSessionState state = InitialSessionState.CreateDefault();
		state.ExecutionPolicy = ExecutionPolicy.Bypass;

		using (Runspace runspace = RunspaceFactory.CreateRunspace(state))
		{
			runspace.ApartmentState = ApartmentState.STA;
			// UseCurrentThread runs the pipeline on this STA main thread instead of a separate
			// runspace thread.
			runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
			runspace.Open();

			using (PowerShell powerShell = PowerShell.Create())
			{
				powerShell.Runspace = runspace;
				powerShell.AddScript(script);
				powerShell.Invoke();

				// Invoke does not throw for non-terminating errors, so only these stream records
				// are logged, and each run overwrites the earlier log.
				if (powerShell.Streams.Error.Count > 0)
				{
					try
					{
						StringBuilder sb = new StringBuilder();
						foreach (ErrorRecord err in powerShell.Streams.Error)
						{
							sb.AppendLine(err.ToString());
							if (err.InvocationInfo != null)
							{
								sb.AppendLine(err.InvocationInfo.PositionMessage);
							}
							sb.AppendLine();
						}
						string log = Path.Combine(Path.GetTempPath(), "EVNOREN-PC-Switch.log");
						File.WriteAllText(log, sb.ToString(), Encoding.UTF8);
					}
					catch
					{
					}
				}
			}
		}
	}
}
