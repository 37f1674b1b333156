using System;
using System.Collections.Generic;
using System.IO;
using WinAutomation.Actions.Runtime;
using WinAutomation.Shared.Runtime;
using Xunit;

public class MyJobTests
{
	// Runs the job as the form does, and returns its result and what the stand-ins printed.
	static RunResult Run(out string printed, params string[] args)
	{
		CompiledJob.CommandLineArguments = new List<string>(args);
		MyJob job = new MyJob();
		RunResult result = null;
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
		Assert.Equal(0, CompiledJob.ExitCode);
		Assert.StartsWith("No parameters were passed", result.ErrorMessage);
		Assert.Equal("", printed);
	}
}
