// Stand-in for Windows PowerShell's engine: Invoke hands the script on to pwsh (PowerShell 7).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Microsoft.PowerShell
{
	public enum ExecutionPolicy
	{
		Bypass
	}
}

namespace System.Management.Automation.Runspaces
{
	public enum PSThreadOptions
	{
		UseCurrentThread
	}

	public class InitialSessionState
	{
		public Microsoft.PowerShell.ExecutionPolicy ExecutionPolicy;

		public static InitialSessionState CreateDefault()
		{
			return new InitialSessionState();
		}
	}

	public static class RunspaceFactory
	{
		/// <summary>
		/// This stub ignores the session state, unlike the real factory, which builds the runspace
		/// from it.
		/// </summary>
		public static Runspace CreateRunspace(InitialSessionState state)
		{
			return new Runspace();
		}
	}

	public class Runspace : IDisposable
	{
		public Threading.ApartmentState ApartmentState;
		public PSThreadOptions ThreadOptions;

		public void Open()
		{
		}

		public void Dispose()
		{
		}
	}
}

namespace System.Management.Automation
{
	public class InvocationInfo
	{
		public string PositionMessage;
	}

	public class ErrorRecord
	{
		public string Message;
		public InvocationInfo InvocationInfo = new InvocationInfo();

		public override string ToString()
		{
			return Message;
		}
	}

	public class PSDataStreams
	{
		public List<ErrorRecord> Error = new List<ErrorRecord>();
	}

	public class PowerShell : IDisposable
	{
		// pwsh runs the script from stdin; stderr gets a terminating error (exit 1) or "message`0position`0" per record.
		private const string Command = "try { $p = [PowerShell]::Create().AddScript([Console]::In.ReadToEnd()); $null = $p.Invoke() } "
			+ "catch { [Console]::Error.Write($_.Exception.InnerException.Message); exit 1 }; "
			+ "foreach ($e in $p.Streams.Error) { [Console]::Error.Write(\"$e`0$($e.InvocationInfo.PositionMessage)`0\") }";

		private string script;
		public Runspaces.Runspace Runspace;
		public PSDataStreams Streams = new PSDataStreams();

		public static PowerShell Create()
		{
			return new PowerShell();
		}

		public PowerShell AddScript(string script)
		{
			this.script = script;
			return this;
		}

		/// <summary>
		/// Unlike the real Invoke, this returns no output, ignores Runspace and throws
		/// InvalidOperationException rather than a RuntimeException on a terminating error.
		/// </summary>
		public void Invoke()
		{
			string arguments = "-NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Command));
			using (Process process = Process.Start(new ProcessStartInfo("pwsh", arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true }))
			{
				process.StandardInput.Write(script);
				process.StandardInput.Close();
				string[] parts = process.StandardError.ReadToEnd().Split('\0');
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException(parts[0]);
				}
				for (int i = 0; i + 1 < parts.Length; i += 2)
				{
					Streams.Error.Add(new ErrorRecord { Message = parts[i], InvocationInfo = { PositionMessage = parts[i + 1] } });
				}
			}
		}

		public void Dispose()
		{
		}
	}
}
