using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using WinAutomation.Actions.Runtime;
using WinAutomation.Shared.Runtime;
using Xunit;

public class MyJobTests
{
	// Runs the job as the form does, and returns its result and what the stand-ins printed.
	static RunResult Run(out string printed, params string[] args)
	{
		// CommandLineArguments is static and is read when the job calls GetCommandLineArguments,
		// so it has to be set before Execute.
		CompiledJob.CommandLineArguments = new List<string>(args);
		MyJob job = new MyJob();
		RunResult result = null;
		// If the job never raises JobCompleted, result stays null and the caller's
		// result.RunStatus throws NullReferenceException.
		job.JobCompleted += runResult => result = runResult;
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try
		{
			job.Execute();
		}
		finally
		{
			// The finally block restores the console even when Execute throws, so later output is
			// not caught by this writer.
			Console.SetOut(console);
		}
		printed = output.ToString();
		return result;
	}

	[Fact]
	public void NoArgumentEndsThroughEndJob()
	{
		string printed;
		RunResult result = Run(out printed);
		Assert.Equal(RunStatus.Completed, result.RunStatus);
		// ExitCode is static, and the CompiledJob constructor resets it to 0 for each new job.
		Assert.Equal(0, CompiledJob.ExitCode);
		Assert.StartsWith("No parameters were passed", result.ErrorMessage);
		Assert.Equal("", printed);
	}

	[Theory]
	[InlineData("1", "Shutdown computer: Shutdown1, force True|Send keystrokes: {Enter:5}, repeat 10|")]
	[InlineData(" 02 ", "Shutdown computer: Shutdown2, force True|Send keystrokes: {Enter:5}, repeat 10|")]
	[InlineData("3", "Shutdown computer: Shutdown3, force True|")]
	[InlineData("abc", "")]
	public void ArgumentSelectsShutdownOption(string argument, string expectedLines)
	{
		string printed;
		RunResult result = Run(out printed, argument);
		Assert.Equal(RunStatus.Completed, result.RunStatus);
		Assert.Equal(0, CompiledJob.ExitCode);
		// Replacing newlines with "|" makes every printed line end in "|". For example, argument
		// "3" gives exactly one shutdown line.
		Assert.Equal(expectedLines, printed.Replace(Environment.NewLine, "|"));
	}

	// Without an argument the job ends while the form is still being shown.
	[Theory]
	[InlineData("2", "Shutdown computer: Shutdown2, force True|Send keystrokes: {Enter:5}, repeat 10|")]
	[InlineData("", "")]
	public void ProgramEndsByItselfAfterTheJob(string argument, string expectedLines)
	{
		// An empty argument leaves only a trailing space after the program name, so the job
		// receives no argument.
		ProcessStartInfo start = new ProcessStartInfo("mono", "ShutdownJob.exe " + argument) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true };
		using (Process program = Process.Start(start))
		{
			// The program is killed after 30 seconds so that a hung process does not outlive the
			// test; the assert then reports the failure.
			bool ended = program.WaitForExit(30000);
			if (!ended)
				program.Kill();
			Assert.True(ended, "the program did not end by itself");
			Assert.Equal(0, program.ExitCode);
			Assert.Equal(expectedLines, program.StandardOutput.ReadToEnd().Replace(Environment.NewLine, "|"));
		}
	}
}
