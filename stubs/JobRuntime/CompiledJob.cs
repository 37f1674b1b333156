// Stand-in replacement for the job runtime: the base class of a compiled job, what it reports when it
// ends, and its persistent variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using WinAutomation.Shared.Runtime.Variants;

namespace WinAutomation.Shared.Runtime
{
	public abstract class CompiledJob
	{
		public const int I_EQUAL = 0;
		public const int I_SMALLER = 1;
		public const int I_GREATER = 2;

		public static string WinAutomationProductVersion;
		public static string RawDate1;
		public static int _PlaybackSpeed;
		public static int ExitCode;
		public static List<string> CommandLineArguments;
		public static Dictionary<string, Action<bool>> JobFunctionsTable = new Dictionary<string, Action<bool>>();

		protected Dictionary<string, Variant> _Variables = new Dictionary<string, Variant>();
		protected string[] _PersistentVariableNames = new string[0];
		protected bool _EncryptPersistent;
		Dictionary<string, Variant> _persistentValues = new Dictionary<string, Variant>();
		string _actionUnderExecution;
		internal string EndJobMessage;

		public event Action<RunResult> JobCompleted;
		public event Action<SettingsForRunningJob, SettingsGroup> RequestSettings;
		public event Action<string> DisplayNotification;

		protected CompiledJob()
		{
			ExitCode = 0;
		}

		public Dictionary<string, Variant> JobVariables
		{
			get { return _Variables; }
		}

		public string[] PersistentVariableNames
		{
			get { return _PersistentVariableNames; }
		}

		public bool EncryptPersistent
		{
			get { return _EncryptPersistent; }
		}

		public bool JobStopRequestReceived { get; set; }

		public abstract void Execute();

		protected void OnEnteringStep(string function, int step, string actionName, bool isWait)
		{
			_actionUnderExecution = actionName;
		}

		protected void OnJobStopping(JobStoppingEventArgs e)
		{
		}

		protected void OnJobCompleted(int exitCode, string exitMessage, string function, int step, Exception exception)
		{
			RunResult result = new RunResult { RunStatus = RunStatus.Completed, ErrorMessage = EndJobMessage };
			if (function != null)
			{
				ExitCode = exitCode;
				result.RunStatus = RunStatus.Failed;
				result.FailedAction = function + ", step " + step + " (" + _actionUnderExecution + ")";
				result.ErrorMessage = exitMessage;
			}
			if (JobCompleted != null)
				JobCompleted(result);
		}

		public void LoadPersistentVariablesForCompiledJobs()
		{
			string exe = Assembly.GetEntryAssembly().Location;
			string config = Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + ".config");
			if (File.Exists(config))
				_persistentValues = SerializedVariablesCollection.Read(File.ReadAllText(config));
		}

		protected void UpdateVariablesWithPersistentValues()
		{
			foreach (string name in _PersistentVariableNames)
			{
				if (_Variables.ContainsKey(name) && _persistentValues.ContainsKey(name))
					_Variables[name] = _persistentValues[name];
			}
		}

		// A job calls its actions by these names, which would otherwise bind to the namespaces of the same names.
		protected class Conditionals : Actions.Runtime.Conditionals.Conditionals { }
		protected class MouseAndKeyboardActions : Actions.Runtime.MouseAndKeyboardActions.MouseAndKeyboardActions { }
		protected class SystemActions : Actions.Runtime.SystemActions.SystemActions { }
		protected class TextActions : Actions.Runtime.TextActions.TextActions { }
		protected class WaitActions : Actions.Runtime.WaitActions.WaitActions { }
		protected class WinAutomationActions : Actions.Runtime.WinAutomationActions.WinAutomationActions { }
	}

	public class SerializedVariablesCollection
	{
		public readonly string CollectionInXml;

		public SerializedVariablesCollection(Dictionary<string, Variant> variables, string[] names, bool encrypt)
		{
			XElement root = new XElement("Variables", new XAttribute("encrypted", encrypt));
			foreach (string name in names)
			{
				Variant variable = variables[name];
				string value = variable.ToString();
				if (encrypt)
					value = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
				root.Add(new XElement("Variable", new XAttribute("name", name), new XAttribute("numeric", variable is NumericVariant), value));
			}
			CollectionInXml = root.ToString();
		}

		internal static Dictionary<string, Variant> Read(string xml)
		{
			Dictionary<string, Variant> values = new Dictionary<string, Variant>();
			XElement root = XElement.Parse(xml);
			foreach (XElement variable in root.Elements("Variable"))
			{
				string value = variable.Value;
				if ((bool) root.Attribute("encrypted"))
					value = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
				values[(string) variable.Attribute("name")] = (bool) variable.Attribute("numeric") ? (Variant) new NumericVariant(decimal.Parse(value, CultureInfo.InvariantCulture)) : new TextVariant(value);
			}
			return values;
		}
	}

	public class RunResult
	{
		public RunStatus RunStatus;
		public string FailedAction;
		public string ErrorMessage;
	}

	public enum RunStatus { Completed, Failed }

	public class JobStoppedAbruptlyException : Exception { }

	public class JobStoppingEventArgs : EventArgs { }

	public class SettingsForRunningJob { }

	public class SettingsGroup { }
}
