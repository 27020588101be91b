/*
 * Runs several player JavaScript files at once, each in its own Jint engine on a dedicated thread,
 * and keeps them in lockstep with the game. A script call to a registered Function queues one
 * command and blocks. Once every running script has queued, the phase becomes waitingToReturn, and
 * ProcessFrame runs the queued commands on the main thread when the metronome marks a step.
 * Threads resume only after AllowCommandsToReturn and then AllowCommandsToRun are called, in that
 * order. Phase, queues, lists and the counter are shared across threads under _mutex, and errors
 * or stuck threads abort every script.
 */
using System;
using System.Collections;
using Jint;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using Object = System.Object;
using Script = JintGameRunner.Script;
using UnityEngine;
using UnityEngine.Events;

public class JintGameRunner : MonoBehaviour
{
	/// <summary>
	/// One cycle goes running (threads may queue a command), waitingToReturn (all running scripts
	/// have queued), returning (blocked threads may resume), finishedReturning (all have resumed),
	/// and back to running when AllowCommandsToRun is called.
	/// </summary>
	public enum CommandsPhase
	{
		finishedReturning,
		running,
		waitingToReturn,
		returning,
	}

	

	/// <summary>
	/// Chosen by CheckForErrors from the script error text, or from the stuck-thread check.
	/// </summary>
	public enum ErrorType
	{
		generalError,
		unknownFunctionName,
		infiniteLoop,
		unexpectedIdentifier,
	}

	/// <summary>
	/// Binds a script-visible name to one of three callback shapes; the shape is set by whichever
	/// Initialize overload ran last, and InvokeFunction replays the arguments the script passed.
	/// </summary>
	public class Function
	{
		public string name;

		public Action<int> voidNoParamsCallback;
		public Action<int, string> voidStringCallback;
		public Action<int, int> voidIntCallback;

		private enum FunctionType
		{
			voidNoParams,
			voidString,
			voidInt,
		}

		/// <summary>
		/// Arguments of the latest call, keyed by script threadIndex so each script has its own
		/// slot; written on the script thread when the call is made and read on the main thread by
		/// InvokeFunction. A voidNoParams call stores null.
		/// </summary>
		System.Collections.Concurrent.ConcurrentDictionary<int, object[]> _parameters = new System.Collections.Concurrent.ConcurrentDictionary<int, object[]>();
		FunctionType _functionType;

		public void Initialize(string name, Action<int> callback)
		{
			this.name = name;
			this.voidNoParamsCallback = callback;
			_functionType = FunctionType.voidNoParams;
		}

		public void Initialize(string name, Action<int, string> callback)
		{
			this.name = name;
			this.voidStringCallback = callback;
			_functionType = FunctionType.voidString;
		}

		public void Initialize(string name, Action<int, int> callback)
		{
			this.name = name;
			this.voidIntCallback = callback;
			_functionType = FunctionType.voidInt;
		}

		/// <summary>
		/// Every call from the script blocks inside onFunctionCallback until the game lets the
		/// command return, so a script never runs ahead of the step.
		/// </summary>
		public void RegisterFunctionToEngine(Script scriptThread, Func<Function, int, Object> onFunctionCallback)
		{
			switch (_functionType)
			{
				case FunctionType.voidNoParams:
					// SetValue exposes the delegate as a global of this one script's engine, so
					// registration has to be done for every engine.
					scriptThread.engine.SetValue(name, new Func<Object>(() =>
					{
						_parameters[scriptThread.threadIndex] = null;

						return onFunctionCallback(this, scriptThread.threadIndex);
					}));
					break;
				case FunctionType.voidString:
					scriptThread.engine.SetValue(name, new Func<string, Object>((stringParam) =>
					{
						_parameters[scriptThread.threadIndex] = new object[] { stringParam };

						return onFunctionCallback(this, scriptThread.threadIndex);
					}));
					break;
				case FunctionType.voidInt:
					scriptThread.engine.SetValue(name, new Func<int, Object>((intParam) =>
					{
						_parameters[scriptThread.threadIndex] = new object[] { intParam };

						return onFunctionCallback(this, scriptThread.threadIndex);
					}));
					break;
			}
		}

		/// <summary>
		/// Runs on the main thread from ExecuteCommandLoop. For the string and int shapes it reads
		/// the slot stored by that thread's latest call, and the lookup throws if that thread never
		/// called this function.
		/// </summary>
		public void InvokeFunction(int threadIndex)
		{
			switch (_functionType)
			{
				case FunctionType.voidNoParams:
					voidNoParamsCallback(threadIndex);
					break;
				case FunctionType.voidString:
					voidStringCallback(threadIndex, _parameters[threadIndex][0] as string);
					break;
				case FunctionType.voidInt:
					voidIntCallback(threadIndex, (int)_parameters[threadIndex][0]);
					break;
			}
		}
	}
	public class Script
	{
		public Thread thread;
		/// <summary>
		/// Set only after the analyzer accepts the script, so CheckForErrors does not time the
		/// analysis; cleared in RunScriptThread's finally block.
		/// </summary>
		public bool isRunning;
		public Engine engine;
		public int threadIndex;
		/// <summary>
		/// Restarted each time the script queues a command. It keeps running while the thread waits
		/// for the next phase, so a whole step cycle longer than timeToConsiderAThreadStuck also
		/// counts as stuck.
		/// </summary>
		public Stopwatch timeSinceLastCommand = new Stopwatch();
		/// <summary>
		/// Handed back to the script as the result of its current command once the returning phase
		/// lets the thread resume.
		/// </summary>
		public Object currentCommandReturnValue;
	}

	public bool isEngineRunning { get; private set; }
	public bool isMetronomeRunning { get; private set; }

	
	/// <summary>
	/// Seconds a running script may go without queuing a command before CheckForErrors reports an
	/// infinite loop.
	/// </summary>
	public float timeToConsiderAThreadStuck = 3.0f;
	/// <summary>
	/// Seconds between metronome steps, and also the delay before onScriptFinished fires for a
	/// finished script.
	/// </summary>
	public float stepTime = 0.5f;

	public CommandsPhase commandsPhase { get; private set; }

	[SerializeField]
	private bool _processFramesAutomatically;
	public UnityEvent<int> onScriptFinished;
	public UnityEvent<int, string, ErrorType> onError;

	[NonSerialized]
	public HashSet<Function> functions = new HashSet<Function>();

	private List<Script> _scripts = new List<Script>();
	private List<Script> _runningScripts = new List<Script>();
	/// <summary>
	/// Scripts whose threads have ended, passed from the script thread to the main thread so that
	/// onScriptFinished is raised from a coroutine.
	/// </summary>
	private Queue<Script> _finishingScripts = new Queue<Script>();

	/// <summary>
	/// Called on each script thread with the source text before it runs; a non-empty result is
	/// treated as an error message.
	/// </summary>
	private Func<string, string> _scriptAnalyzer;

	/// <summary>
	/// Used only as the monitor for lock statements, shared by the main thread and every script
	/// thread.
	/// </summary>
	private Mutex _mutex = new Mutex();

	private Queue<(Function function,Script scriptThread)> _commandsQueue = new Queue<(Function function, Script scriptThread)>();
	private Queue<(int scriptThreadIndex, string errorMessage)> _errorsQueue = new Queue<(int, string)>();

	private Stopwatch timeSinceLastStep = new Stopwatch();

	/// <summary>
	/// Counts how many running scripts have queued during running, or resumed during returning;
	/// reaching _runningScripts.Count resets it to 0 and advances the phase.
	/// </summary>
	private int _currentCommandExecutingThreadIndex = 0;

	public bool processFramesAutomatically
	{
		get => _processFramesAutomatically;
		set => _processFramesAutomatically = value;
	}

	public bool shouldStepRunThisFrame { get; private set; }

	public int scriptsRunningAmount
	{
		get
		{
			return _runningScripts.Count;
		}
	}

	public Script GetScriptByIndex(int index)
	{
		return _scripts[index];
	}

	/// <summary>
	/// Functions must be registered before this call, since each engine receives the set when its
	/// thread is created. The phase starts as running, so scripts may queue their first commands at
	/// once.
	/// </summary>
	public void RunGame(string[] scriptNames, Func<string, string> scriptAnalyzer)
	{
		_scriptAnalyzer = scriptAnalyzer;
		_currentCommandExecutingThreadIndex = 0;
		commandsPhase = CommandsPhase.running;
		_commandsQueue.Clear();
		_scripts.Clear();
		_runningScripts.Clear();
		_finishingScripts.Clear();
		_errorsQueue.Clear();

		foreach (string scriptName in scriptNames)
		{
			CreateScriptThread(scriptName);
		}

		if (isMetronomeRunning)
		{
			StopMetronome();
		}
		
		StartCoroutine(MetronomeLoop());
		
		isEngineRunning = true;
		// The loop continues only while processFramesAutomatically is true; otherwise the caller
		// must call ProcessFrame itself.
		StartCoroutine(OnEngineUpdate());
	}

	private IEnumerator OnEngineUpdate()
	{
		var waitFrame = new WaitForEndOfFrame();

		while (isEngineRunning && processFramesAutomatically)
		{
			ProcessFrame();
			yield return waitFrame;
		}
	}
	
	private IEnumerator MetronomeLoop()
	{
		timeSinceLastStep.Restart();
		isMetronomeRunning = true;

		while (isMetronomeRunning)
		{
			// Polled once per frame, so a step begins on the first frame after stepTime has
			// passed; with stepTime 0.5 at 60 fps that is about every 31st frame.
			if (timeSinceLastStep.Elapsed.TotalSeconds > stepTime)
			{
				shouldStepRunThisFrame = true;
				
				timeSinceLastStep.Restart();
			}
			
			yield return null;
		}
	}

	public void StopMetronome()
	{
		timeSinceLastStep.Stop();
		
		isMetronomeRunning = false;
	}

	/// <summary>
	/// Lets the blocked script threads resume; it belongs after ProcessFrame has run the queued
	/// commands, so each thread gets the value left by its own command.
	/// </summary>
	public void AllowCommandsToReturn()
	{
		lock (_mutex)
		{
			commandsPhase = CommandsPhase.returning;
		}
	}

	public void SetPhaseAsFinishedReturning()
	{
		lock (_mutex)
		{
			commandsPhase = CommandsPhase.finishedReturning;
		}
	}

	/// <summary>
	/// Script threads wait for this phase before queuing their next command, so the cycle continues
	/// only once this is called.
	/// </summary>
	public void AllowCommandsToRun()
	{
		lock (_mutex)
		{
			commandsPhase = CommandsPhase.running;
		}
	}

	/// <summary>
	/// An error or a stuck thread aborts everything and ends the frame early. Otherwise, on a step
	/// frame, queued commands run first, then finished scripts are reported, and the engine stops
	/// when no script is running and the queue is empty.
	/// </summary>
	public void ProcessFrame()
	{
		if (CheckForErrors())
		{
			return;
		}
		
		if (shouldStepRunThisFrame)
		{
			ExecuteCommandLoop();
		}

		lock (_mutex)
		{
			while (_finishingScripts.Count > 0)
			{
				Script scriptThread = _finishingScripts.Dequeue();
				StartCoroutine(InvokeScriptFinished(scriptThread.threadIndex));
			}
		}

		lock (_mutex)
		{
			if (_runningScripts.Count == 0 && _commandsQueue.Count == 0)
			{
				OnFinishedRunningAllScripts();
			}
		}
		
		// Cleared even when no step was due, so one metronome tick runs the queued commands at
		// most once.
		shouldStepRunThisFrame = false;
	}

	private bool CheckForErrors()
	{
		lock (_mutex)
		{
			// queued errors
			if (_errorsQueue.Count > 0)
			{
				// Every queued error is reported, then all scripts are aborted and the frame ends.
				do
				{
					(int scriptThreadIndex, string errorMessage) errorMessageAndScriptIndex = _errorsQueue.Dequeue();
					ErrorType errorType = ErrorType.generalError;
					// check for typo
					if (errorMessageAndScriptIndex.errorMessage.Contains("is not defined"))
					{
						// The text before the first space is taken as the undefined name; for
						// example 'moveforward is not defined' with a registered 'MoveForward'
						// becomes a suggestion to use 'MoveForward'. The type is
						// unknownFunctionName whether or not a match is found.
						string wrongFunctionName = errorMessageAndScriptIndex.errorMessage.Substring(0, errorMessageAndScriptIndex.errorMessage.IndexOf(" "));
						string wrongFunctionNameLowerCase = wrongFunctionName.ToLower();
						foreach (Function function in functions)
						{
							// typo, replace error with "did you mean to use {closest function name}?"
							if (function.name.ToLower() == wrongFunctionNameLowerCase)
							{
								errorMessageAndScriptIndex.errorMessage="'"+wrongFunctionName+"' is not defined. Did you mean to use '"+function.name+"' instead?";
								break;
							}
						}
						errorType = ErrorType.unknownFunctionName;
					}
					else if (errorMessageAndScriptIndex.errorMessage.Contains("Unexpected identifier"))
					{
						
							errorMessageAndScriptIndex.errorMessage="Unexpected code structure. Make sure your command names are accurate and end with (). For example: MoveForward()";
						
					
						errorType = ErrorType.unexpectedIdentifier;
					}
					onError.Invoke(errorMessageAndScriptIndex.scriptThreadIndex, errorMessageAndScriptIndex.errorMessage, errorType);
				}
				while (_errorsQueue.Count > 0);
				AbortRunning();
				return true;
			}
			// check for infinite loops
		}

		lock (_mutex)
		{
			// check if any of the scripts have not run commands for more time than allowed
			foreach (Script runningScript in _runningScripts)
			{
				// Only scripts past analysis are timed, and the first stuck one aborts every
				// script.
				if (runningScript.isRunning==true)
				{
					if (runningScript.timeSinceLastCommand.Elapsed.TotalSeconds >= timeToConsiderAThreadStuck)
					{
						string errorMessage = "a script thread is stuck. aborting all scripts being run";
						onError.Invoke(runningScript.threadIndex, errorMessage, ErrorType.infiniteLoop);
						AbortRunning();

						return true;
					}
				}
			}
		}
		
		return false;
	}

	/// <summary>
	/// Aborts every running script thread and empties the running list; setting isEngineRunning to
	/// false ends OnEngineUpdate's loop.
	/// </summary>
	public void AbortRunning()
	{
		lock (_mutex)
		{
			foreach (Script script in _runningScripts)
			{
				script.thread.Abort();
				script.timeSinceLastCommand.Stop();
				script.timeSinceLastCommand.Reset();
			}

			_runningScripts.Clear();
		}

		isEngineRunning = false;
	}

	public void RegisterFunction(Function function)
	{
		functions.Add(function);
	}

	/// <summary>
	/// Reads the script from the scripts folder under streaming assets; a missing file throws here,
	/// on the caller's thread.
	/// </summary>
	public void CreateScriptThread(string scriptName)
	{
		lock (_mutex)
		{
			var scriptThread = new Script();
			// Uses _scripts.Count, which finished scripts never leave, so the index is the script's
			// position in scriptNames even when an earlier script has already ended.
			scriptThread.threadIndex = _scripts.Count;
			string scriptPathName = Application.streamingAssetsPath + "/scripts/" + scriptName;
			string scriptString = File.ReadAllText(scriptPathName);
		
			scriptThread.thread = new Thread(() => RunScriptThread(scriptThread, scriptString));
			scriptThread.engine = new Engine();

			foreach (var function in functions)
			{
				// Only functions registered before this point become globals of this engine.
				function.RegisterFunctionToEngine(scriptThread, ThreadCallbackFunction);
			}
			
			// register the script thread as a running script
			_scripts.Add(scriptThread);
			_runningScripts.Add(scriptThread);
		
			// The thread starts while the lock is held, so it cannot change the shared lists until
			// this method returns.
			scriptThread.thread.Start();
			// running scripts puts the game in an "AllowCommandsToReturn" loop where the thread will wait for the game to re-start the thread, so that the game can only get one command from each thread per frame
			
		}
		
	}

	/// <summary>
	/// Runs the analyzer and then the whole script on this thread. Failures are queued as errors
	/// for CheckForErrors to report on the main thread, and the finally block removes the script
	/// from the running set whatever happens.
	/// </summary>
	private void RunScriptThread(Script scriptThread, string scriptString)
	{
		// note that this is a dedicated thread which only runs this script

		try
		{
			string analysisResult  = _scriptAnalyzer(scriptString);
			if (!string.IsNullOrEmpty(analysisResult))
			{
				// Caught by the general catch below, so the analyzer's text becomes the reported
				// message.
				throw new Exception(analysisResult);
			}
			
			scriptThread.timeSinceLastCommand.Start();
			scriptThread.isRunning=true;
			
			scriptThread.engine.Execute(scriptString);
		}
		catch (Jint.Runtime.JavaScriptException e)
		{
			lock (_mutex)
			{
				_errorsQueue.Enqueue((scriptThread.threadIndex, e.Message));
			}
		}
		catch (Exception e)
		{
			// An exception with an empty message is not reported.
			if (e.Message != "")
			{
				lock (_mutex)
				{
					_errorsQueue.Enqueue((scriptThread.threadIndex, e.Message));
				}
			}
		}
		finally
		{
			lock (_mutex)
			{
				scriptThread.isRunning=false;
				_runningScripts.Remove(scriptThread);
				// The others count against _runningScripts, so a script that ends mid-step leaves the
				// count: its return already counted, or the others' commands may all be queued.
				if (commandsPhase == CommandsPhase.returning)
				{
					// Example: three running, one has resumed (counter 1) and its script then
					// ends; the count drops to 2 and the counter to 0, so the other two resuming
					// bring it to 2 and finish the phase.
					_currentCommandExecutingThreadIndex--;
				}
				else if (commandsPhase == CommandsPhase.running && _runningScripts.Count > 0 && _currentCommandExecutingThreadIndex >= _runningScripts.Count)
				{
					// Example: three running, two have queued (counter 2) and the third ends
					// without queuing; the count drops to 2, so the phase moves on for the two
					// waiting commands.
					commandsPhase = CommandsPhase.waitingToReturn;
					_currentCommandExecutingThreadIndex = 0;
				}
				_finishingScripts.Enqueue(scriptThread);
			}
		}
	}

	private void OnFinishedRunningAllScripts()
	{
		isEngineRunning = false;
	}

	/// <summary>
	/// Runs on the script thread for every command: waits for running, queues the command, waits
	/// for returning, counts itself as resumed, and returns the command's value. The 8 ms sleeps
	/// poll the phase.
	/// </summary>
	private Object ThreadCallbackFunction(Function function, int threadIndex)
	{
		// stop the thread
		bool shouldWaitForCommandsToFinishExecution = true;
		do
		{
			lock (_mutex)
			{
				shouldWaitForCommandsToFinishExecution =
					commandsPhase != CommandsPhase.running;
			}

			Thread.Sleep(8);
		} while (shouldWaitForCommandsToFinishExecution);

		lock (_mutex)
		{
			// threadIndex indexes _scripts, which holds every script of this run in creation
			// order.
			var script = _scripts[threadIndex];
			
			_commandsQueue.Enqueue((function,script));
			// Restarting here makes the stuck check measure the time between queued commands.
			script.timeSinceLastCommand.Restart();
			
			IncreaseCurrentThreadIndex();
		}

		// A thread that has queued cannot queue again before this wait ends, so each running
		// script queues at most one command per cycle.
		while (commandsPhase != CommandsPhase.returning)
		{
			Thread.Sleep(8);
		}

		// commands are executed here, on the main thread, and with no other threads active
		// one by one

		lock (_mutex)
		{
			_currentCommandExecutingThreadIndex++;
			// The last running script to resume moves the phase to finishedReturning.
			if (_currentCommandExecutingThreadIndex >= _runningScripts.Count)
			{
				_currentCommandExecutingThreadIndex = 0;
				commandsPhase = CommandsPhase.finishedReturning;
			}
		}

		// return the command's return value
		return _scripts[threadIndex].currentCommandReturnValue;
	}

	/// <summary>
	/// Called under the lock by ThreadCallbackFunction; the script that queues last turns the phase
	/// to waitingToReturn.
	/// </summary>
	private void IncreaseCurrentThreadIndex()
	{
		_currentCommandExecutingThreadIndex++;
		if (_currentCommandExecutingThreadIndex >= _runningScripts.Count)
		{
			commandsPhase = CommandsPhase.waitingToReturn;
			_currentCommandExecutingThreadIndex = 0;
		}
	}

	/// <summary>
	/// Runs the queued commands on the main thread in the order the threads queued them, while
	/// those threads stay blocked.
	/// </summary>
	private void ExecuteCommandLoop()
	{
		lock (_mutex)
		{
			while (_commandsQueue.Count > 0)
			{
				(Function function, Script scriptThread) commandAndScriptThread = _commandsQueue.Dequeue();
				commandAndScriptThread.function.InvokeFunction(commandAndScriptThread.scriptThread.threadIndex);
			}
		}
	}

	private IEnumerator InvokeScriptFinished(int scriptIndex)
	{
		yield return new WaitForSeconds(stepTime);
		
		onScriptFinished.Invoke(scriptIndex);
	}
}
