/*
 * Builds a hidden Windows Forms executable that reads its first command-line argument, turns it
 * into a number and, for 1, 2 or 3, calls ShutdownComputer with a matching option and forced
 * shutdown. Program.Main admits one instance through a named mutex, loads embedded assemblies, and
 * runs FormContainerOfExeJob, whose Load handler starts MyJob.Execute on its own thread. Execute
 * registers the Main and Funcs delegates in JobFunctionsTable, runs Main (which calls Funcs), and
 * turns any escaping exception into an exit code and message for OnJobCompleted. The form's
 * completion handler sets the process exit code, reports failures in a message box and ends the
 * message loop, which lets Main release the mutex.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WinAutomation.Shared.Runtime.Variants;
using WinAutomation.Shared.Runtime;
using WinAutomation.Actions.Runtime.Conditionals;
using WinAutomation.Actions.Runtime.MouseAndKeyboardActions;
using WinAutomation.Actions.Runtime.SystemActions;
using WinAutomation.Actions.Runtime.TextActions;
using WinAutomation.Actions.Runtime.WaitActions;
using WinAutomation.Actions.Runtime.WinAutomationActions;
namespace WinAutomation.Actions.Runtime
{
	public class MyJob : CompiledJob
	{
		static MyJob()
		{
			WinAutomationProductVersion = "5.0.3.3954";
		}

		/// <summary>
		/// Registers the single job variable, command, as empty text before any step reads it; the
		/// persistent-name list is set to an empty array.
		/// </summary>
		public void InitializeVariables()
		{
			_PersistentVariableNames = new string[]{};
			_EncryptPersistent = false;
			_Variables.Add("command", new TextVariant());
			UpdateVariablesWithPersistentValues();
		}

		/// <summary>
		/// Runs on the job thread started by the form. The locals below are captured by both
		/// delegates: each step assigns nameOfFunctionUnderExecution and currentActionOfJobFunction
		/// inside its OnEnteringStep call, so the catch blocks at the end know which function and
		/// step were running when an exception escaped.
		/// </summary>
		public override void Execute()
		{
			// Publishes this job through the static ActionRuntimeBase.Job before any action runs.
			ActionRuntimeBase.Job = this;
			InitializeVariables();
			int tries = 0;
			string nameOfFunctionUnderExecution = null;
			int currentActionOfJobFunction = 0;

			string lastExecutedStepWorkItem = null;
			int lastExecutedStepNumber = 0;
			int exitCode = 0;
			string exitMessage = String.Empty;
			Exception exitException = null;

			CompiledJob._PlaybackSpeed = 0;
			// Main reads the arguments into command, a list; when it holds at least one item, the
			// first item is trimmed and converted to a number and Funcs is called, otherwise the
			// End Job branch runs. Example: arguments [" 2 "] give Count 1 > 0, trim to "2",
			// convert to 2, and Funcs takes its second branch.
			JobFunctionsTable["Main"] = delegate(bool invokedThroughJumpstart)
			{
				tries=0;
				OnEnteringStep(nameOfFunctionUnderExecution="Main", currentActionOfJobFunction=2, "Get Command Line Arguments", false);
				// The stop flag is checked before and after every step; throwing
				// JobStoppedAbruptlyException unwinds through Funcs and Main to Execute, which
				// returns without calling OnJobCompleted.
				if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				Variant arguments=Variant.CreateVariant(_Variables["command"]);
				WinAutomationActions.GetCommandLineArguments(args:ref arguments);
				_Variables["command"]=arguments;
				if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				tries=0;
				OnEnteringStep(nameOfFunctionUnderExecution="Main", currentActionOfJobFunction=3, "If", false);
				if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				if(Conditionals.If(_Variables["command"].GetProperty("Count"),new NumericVariant(0),relationalOperator:I_GREATER,invokedThroughJumpStart:false))
				{
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Main", currentActionOfJobFunction=4, "Trim Text", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					// The trimmed first argument replaces the whole list in command, so later
					// steps see a single value rather than the argument list.
					Variant output=Variant.CreateVariant(_Variables["command"]);
					TextActions.TrimText(input:_Variables["command"][new NumericVariant(0)],output:ref output,eTrimOption:ETrimOptions.All);
					_Variables["command"]=output;
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Main", currentActionOfJobFunction=5, "Convert Text to Number", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					// If conversion fails with any ActionException other than ID 1160101, the
					// error is swallowed and command keeps the trimmed text, because the
					// assignment after the call never runs; ID 1160101 is rethrown and ends the
					// job through Execute's ActionException handler.
					try
					{
						Variant result=Variant.CreateVariant(_Variables["command"]);
						TextActions.ConvertTextToNumber(input:_Variables["command"],result:ref result);
						_Variables["command"]=result;
					}
					catch (ActionException actEx)
					{
						if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
						if (actEx.ID==1160101)
							throw;
					}
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Main", currentActionOfJobFunction=6, "Run Function", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					// Funcs runs synchronously on this thread and shares the command variable; a
					// value matching none of 1, 2 or 3 makes it return without acting, and Main
					// then finishes normally.
					JobFunctionsTable["Funcs"](false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Main", currentActionOfJobFunction=7, "Else", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				}

				else
				{
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Main", currentActionOfJobFunction=8, "End Job", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					// Reached only when the argument list is empty.
					Conditionals.EndJob(exitCode:new NumericVariant(0),exitMessage:new TextVariant("No parameters were passed, please send one, if you dont know waht to pass, look in the readme file"),clearCache:true);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Main", currentActionOfJobFunction=9, "End If", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				}
				if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
			};


			// Funcs compares command with 1, 2 and 3 in turn and takes the first equal branch;
			// each branch forces a shutdown with its own EShutdownOptions value, and branches 1
			// and 2 then wait one second and send Enter keystrokes.
			JobFunctionsTable["Funcs"] = delegate(bool invokedThroughJumpstart)
			{
				tries=0;
				OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=1, "If", false);
				if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				if(Conditionals.If(_Variables["command"],new NumericVariant(1),relationalOperator:I_EQUAL,invokedThroughJumpStart:false))
				{
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=2, "Shutdown Computer", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					// Only ActionException ID 1100501 from the shutdown call is rethrown; any
					// other ActionException is ignored and the branch goes on to the wait.
					try
					{
						SystemActions.ShutdownComputer(shutdownOption:EShutdownOptions.Shutdown1,forceShutdown:true);
					}
					catch (ActionException actEx)
					{
						if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
						if (actEx.ID==1100501)
							throw;
					}
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=3, "Wait", true);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					WaitActions.Wait(seconds:new NumericVariant(1));
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=4, "Send Keys", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					// ActionExceptions 1090701 to 1090704 from sending the keystrokes are rethrown
					// to Execute; any other ID is ignored and the branch finishes.
					try
					{
						MouseAndKeyboardActions.SendKeystrokes(keystrokes:new TextVariant("{Enter:5}"),repeat:10);
					}
					catch (ActionException actEx)
					{
						if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
						if (actEx.ID==1090701)
							throw;
						if (actEx.ID==1090702)
							throw;
						if (actEx.ID==1090703)
							throw;
						if (actEx.ID==1090704)
							throw;
					}
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=5, "Else If", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				}




				else if(Conditionals.If(_Variables["command"],new NumericVariant(2),relationalOperator:I_EQUAL,invokedThroughJumpStart:false))
				{
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=6, "Shutdown Computer", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					try
					{
						SystemActions.ShutdownComputer(shutdownOption:EShutdownOptions.Shutdown2,forceShutdown:true);
					}
					catch (ActionException actEx)
					{
						if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
						if (actEx.ID==1100501)
							throw;
					}
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=7, "Wait", true);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					WaitActions.Wait(seconds:new NumericVariant(1));
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=8, "Send Keys", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					try
					{
						MouseAndKeyboardActions.SendKeystrokes(keystrokes:new TextVariant("{Enter:5}"),repeat:10);
					}
					catch (ActionException actEx)
					{
						if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
						if (actEx.ID==1090701)
							throw;
						if (actEx.ID==1090702)
							throw;
						if (actEx.ID==1090703)
							throw;
						if (actEx.ID==1090704)
							throw;
					}
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=9, "Else If", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				}

				else if(Conditionals.If(_Variables["command"],new NumericVariant(3),relationalOperator:I_EQUAL,invokedThroughJumpStart:false))
				{
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=10, "Shutdown Computer", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					// Unlike the first two branches, option 3 is followed by no wait or
					// keystrokes.
					try
					{
						SystemActions.ShutdownComputer(shutdownOption:EShutdownOptions.Shutdown3,forceShutdown:true);
					}
					catch (ActionException actEx)
					{
						if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
						if (actEx.ID==1100501)
							throw;
					}
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
					tries=0;
					OnEnteringStep(nameOfFunctionUnderExecution="Funcs", currentActionOfJobFunction=11, "End If", false);
					if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
				}
				if (JobStopRequestReceived) throw new JobStoppedAbruptlyException();
			};

			// Exceptions from either delegate surface here. A stop request returns at once with no
			// completion call; an ActionException keeps its ID as exitCode, any other exception
			// gives -1, and both record the function and step captured from the last
			// OnEnteringStep call.
			try
			{
				CompiledJob.JobFunctionsTable["Main"](false);
			}
			catch (JobStoppedAbruptlyException)
			{
				return;
			}
			catch (ActionException actEx)
			{
				// An ActionException that arrives after a stop request is treated like a stop and
				// not reported.
				if (JobStopRequestReceived) return;
				exitCode=actEx.ID;
				lastExecutedStepWorkItem=nameOfFunctionUnderExecution;
				lastExecutedStepNumber=currentActionOfJobFunction;
				exitMessage=actEx.Message;
				exitException=actEx.InnerException;
			}
			catch (Exception ex)
			{
				exitCode=-1;
				lastExecutedStepWorkItem=nameOfFunctionUnderExecution;
				lastExecutedStepNumber=currentActionOfJobFunction;
				exitMessage=ex.Message;
				exitException=ex;
			}

			// Runs after a normal finish, with exitCode 0, an empty message and null step details,
			// or after a recorded failure; OnJobStopping is called before the results are passed
			// on.
			OnJobStopping(new JobStoppingEventArgs());
			OnJobCompleted(exitCode, exitMessage, lastExecutedStepWorkItem, lastExecutedStepNumber, exitException);
		}
	}
}

#pragma warning disable 0618,1591,1570,1584,1573,0169,0649,1587,1711

namespace WinAutomation.Actions.Runtime
{
   static class Program
   {
      [STAThread]
      static void Main(string[] args)
      {
        bool isNew;
        // The mutex is created already owned; isNew is false when another process holds that name,
        // and then this instance runs no job and exits with code -1.
        using (System.Threading.Mutex singleAllowed = new System.Threading.Mutex(true, "1e57c1c2-7613-4c89-a809-3b1f410d42a8", out isNew))
        {
          if (isNew)
          {
            // Embedded assemblies are loaded before the resolve handler is added and before any
            // form is created, so the handler can find them by name among the loaded assemblies.
            LoadAssembliesFromResources();
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormContainerOfExeJob(args));
            // Application.Run returns after Job_JobCompleted calls Application.Exit; the mutex is
            // released only then, so a second launch is refused for the whole run.
            singleAllowed.ReleaseMutex();
          }
          else
          {
            Environment.ExitCode = -1;
          }
        }
      }
      
      static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
      {
        int commaIndex = args.Name.IndexOf(",");
        string requestedName = commaIndex < 0 ? args.Name : args.Name.Substring(0, commaIndex);
        foreach (System.Reflection.Assembly assemblyFromAppDomain in AppDomain.CurrentDomain.GetAssemblies())
        {
          if (requestedName == assemblyFromAppDomain.GetName().Name)
            return assemblyFromAppDomain;
        }
        return null;
      }

      /// <summary>
      /// Reads every manifest resource of this executable into a byte array sized to the stream
      /// length and loads it into the current domain, where CurrentDomain_AssemblyResolve can later
      /// find it.
      /// </summary>
      static void LoadAssembliesFromResources()
      {
        string[] resources = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();

        foreach (string resource in resources)
        {
          try
          {
            System.IO.Stream resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            resourceStream.Position = 0;

            byte[] buffer = new byte[resourceStream.Length];
            resourceStream.Read(buffer, 0, buffer.Length);

            System.Reflection.Assembly.Load(buffer);
          }
          catch (BadImageFormatException)
          {
            // The managed assembly from this resource failed to load
            // Perhaps this resource was a non-.NET library (and therefore bad) so move on
            // to the next resource
          }
        }
      }
   }

   /// <summary>
   /// Invisible host window for the job: it supplies the message loop that Application.Run needs,
   /// starts the job thread on Load, and ends the process when the job reports completion.
   /// </summary>
   public class FormContainerOfExeJob : System.Windows.Forms.Form
   {
     private delegate void Job_JobCompletedDelegate(WinAutomation.Shared.Runtime.RunResult runResult);
     private delegate void Job_DisplayNotificationDelegate(string message);

     MyJob myJob;

     string[] _CommandLineArguments;
     Thread _JobThread;

     string _CurrentFunction;
     int _CurrentStepNumber;

     protected override bool ShowWithoutActivation
     {
       get
       {
         return true;
       }
     }

     /// <summary>
     /// Disabled, kept out of the taskbar and titled with the executable's file name without
     /// extension; if reading the entry assembly's location throws, the title stays unset.
     /// </summary>
     public FormContainerOfExeJob(string[] args)
     {
       this.Enabled = false;
       _CommandLineArguments = args;
       this.Load += new EventHandler(FormContainerOfExeJob_Load);

       _CurrentFunction = "Main";
       _CurrentStepNumber = 1;

       try
       {
         this.Text = System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location);
       }
       catch { }
       this.ShowInTaskbar = false;
     }

     protected override void OnShown(EventArgs e)
     {
       base.OnShown(e);
       // Hidden as soon as it is shown; together with ShowWithoutActivation, the no-activate style
       // and the off-screen location set in Load, the window neither takes focus nor appears.
       this.Hide();
     }

     protected override System.Windows.Forms.CreateParams CreateParams
     {
       get
       {
         System.Windows.Forms.CreateParams cp = base.CreateParams;
         cp.ExStyle |= 0x08000000;  // WS_EX_NOACTIVATE
         cp.ExStyle |= 0x80;  // WS_EX_TOOLWINDOW
         return cp;
       }
     }

     private void Job_JobCompleted(WinAutomation.Shared.Runtime.RunResult runResult)
     {
       // The job raises this on its own thread, at times while the form is still being shown, when
       // InvokeRequired still reads false; the rest runs on the form's thread.
       if (Thread.CurrentThread == _JobThread)
       {
         this.BeginInvoke(new Job_JobCompletedDelegate(Job_JobCompleted), runResult);
         return;
       }
       // Copies the job's exit code to the process. A failed run shows the failing action and
       // error and turns a 0 exit code into 1, so callers still see a failure.
       System.Environment.ExitCode = CompiledJob.ExitCode;
       if (runResult.RunStatus == WinAutomation.Shared.Runtime.RunStatus.Failed)
       {
         MessageBox.Show("Error in action " + runResult.FailedAction + ": " + runResult.ErrorMessage, "'" + System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location) + "' failed to complete", MessageBoxButtons.OK, MessageBoxIcon.Error);
         if (CompiledJob.ExitCode == 0)
         {
           System.Environment.ExitCode = 1;
         }
       }
       // StandAloneExe write back persistent variables to config file

       if (myJob.PersistentVariableNames.Length > 0)
       {
         // The file is named after the executable with a .config extension and sits in the
         // executable's folder; its content is the XML of the persistent variables.
         System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location) + ".config"), new WinAutomation.Shared.Runtime.SerializedVariablesCollection(myJob.JobVariables, myJob.PersistentVariableNames, myJob.EncryptPersistent).CollectionInXml);
       }
       Application.Exit();
     }

     /// <summary>
     /// Subscribed in Load; its empty body discards job notifications without showing them.
     /// </summary>
     private void Job_DisplayNotification(string message)
     {
     }

     private void Job_RequestSettings(SettingsForRunningJob eventArgs, SettingsGroup settingsGroup)
     {
     }

     private void FormContainerOfExeJob_Load(object sender, EventArgs e)
     {
       // Moves the window far off-screen before it appears, then creates the job and fills the
       // static CompiledJob fields before the job thread starts, since Execute reads them on that
       // thread.
       this.Location = new System.Drawing.Point(-3000, -3000);
       myJob = new MyJob();
       CompiledJob.RawDate1 = "(E-SK3lKA8NbvR{434O,idx";
       CompiledJob.CommandLineArguments = new List<string>(_CommandLineArguments);

       // Handlers are attached before Execute starts, so a fast completion is not missed.
       myJob.JobCompleted += Job_JobCompleted;
       myJob.RequestSettings += Job_RequestSettings;
       myJob.DisplayNotification += Job_DisplayNotification;
       myJob.LoadPersistentVariablesForCompiledJobs();
       // StandAloneExe reference variables from config file
       _JobThread = new Thread(myJob.Execute);
       // The job runs on its own single-threaded-apartment thread, leaving the form's thread free
       // to process the BeginInvoke posted by Job_JobCompleted.
       _JobThread.SetApartmentState(ApartmentState.STA);
       _JobThread.Start();
     }
   }

}
#pragma warning restore 1591
