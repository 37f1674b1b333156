// Stand-in replacement for the job runtime: the actions that a compiled job calls. ShutdownComputer and
// SendKeystrokes are plain stand-ins: each prints one line naming what it was asked and never touches
// this machine.
using System;
using System.Globalization;
using System.Threading;
using WinAutomation.Shared.Runtime;
using WinAutomation.Shared.Runtime.Variants;

namespace WinAutomation.Actions.Runtime
{
	public class ActionRuntimeBase
	{
		public static CompiledJob Job;
	}

	public class ActionException : Exception
	{
		public readonly int ID;

		public ActionException(int id, string message, Exception innerException = null) : base(message, innerException)
		{
			ID = id;
		}
	}
}

namespace WinAutomation.Actions.Runtime.Conditionals
{
	public class Conditionals : ActionRuntimeBase
	{
		// Two numbers compare as numbers, anything else as text.
		public static bool If(Variant firstOperand, Variant secondOperand, int relationalOperator, bool invokedThroughJumpStart)
		{
			NumericVariant first = firstOperand as NumericVariant, second = secondOperand as NumericVariant;
			int comparison = first != null && second != null ? first.Number.CompareTo(second.Number) : string.CompareOrdinal(firstOperand.ToString(), secondOperand.ToString());
			switch (relationalOperator)
			{
				case CompiledJob.I_EQUAL: return comparison == 0;
				case CompiledJob.I_SMALLER: return comparison < 0;
				case CompiledJob.I_GREATER: return comparison > 0;
				default: throw new ArgumentOutOfRangeException("relationalOperator");
			}
		}

		public static void EndJob(Variant exitCode, Variant exitMessage, bool clearCache)
		{
			CompiledJob.ExitCode = (int) ((NumericVariant) exitCode).Number;
			Job.EndJobMessage = exitMessage.ToString();
		}
	}
}

namespace WinAutomation.Actions.Runtime.MouseAndKeyboardActions
{
	public class MouseAndKeyboardActions : ActionRuntimeBase
	{
		// Stand-in for keys sent to another program's foreground window.
		public static void SendKeystrokes(Variant keystrokes, int repeat)
		{
			Console.WriteLine("Send keystrokes: " + keystrokes + ", repeat " + repeat);
		}
	}
}

namespace WinAutomation.Actions.Runtime.SystemActions
{
	public enum EShutdownOptions { Shutdown1, Shutdown2, Shutdown3 }

	public class SystemActions : ActionRuntimeBase
	{
		// Stand-in for the operating system's power-off.
		public static void ShutdownComputer(EShutdownOptions shutdownOption, bool forceShutdown)
		{
			Console.WriteLine("Shutdown computer: " + shutdownOption + ", force " + forceShutdown);
		}
	}
}

namespace WinAutomation.Actions.Runtime.TextActions
{
	public enum ETrimOptions { All }

	public class TextActions : ActionRuntimeBase
	{
		public static void TrimText(Variant input, ref Variant output, ETrimOptions eTrimOption)
		{
			output = new TextVariant(input.ToString().Trim());
		}

		public static void ConvertTextToNumber(Variant input, ref Variant result)
		{
			decimal number;
			if (!decimal.TryParse(input.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				throw new ActionException(1160102, "'" + input + "' is not a number");
			result = new NumericVariant(number);
		}
	}
}

namespace WinAutomation.Actions.Runtime.WaitActions
{
	public class WaitActions : ActionRuntimeBase
	{
		public static void Wait(Variant seconds)
		{
			Thread.Sleep(TimeSpan.FromSeconds((double) ((NumericVariant) seconds).Number));
		}
	}
}

namespace WinAutomation.Actions.Runtime.WinAutomationActions
{
	public class WinAutomationActions : ActionRuntimeBase
	{
		public static void GetCommandLineArguments(ref Variant args)
		{
			args = new ListVariant(CompiledJob.CommandLineArguments.ConvertAll(argument => (Variant) new TextVariant(argument)));
		}
	}
}
