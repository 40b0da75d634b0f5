/*
 * Pushes a set of target parameters to a device through a Worker and waits until the device
 * reports each value back. StartUploading attaches to the worker's parameter and data events and
 * requests the current parameters; the first parameter reply is diffed against ParamsToUpload to
 * fill a command queue. Each later data event sends one queued command as a tracked task, and each
 * parameter reply checks running tasks against the reported values, finishing those that match.
 * When none are left, a Store command is sent and Finished fires; a failed task or the 60-second
 * timer raises Error instead. Both paths call Stop to detach and reset.
 */
using HWTCLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace PririTra
{
    public class SettingsUploader
    {
        /// <summary>
        /// None means detached. WaitingForInitialParams means the next reply will be diffed.
        /// WaitingForUpload turns into Uploading on the first data event after the queue is built.
        /// </summary>
        public enum State
        {
            None,
            WaitingForInitialParams, 
            WaitingForUpload, 
            Uploading,
            WaitingForConfirmations
        }

        /// <summary>
        /// Replaced by every parameter reply, so it holds the device's most recent report rather
        /// than the values seen when the upload started.
        /// </summary>
        private HWTCParam _actualDeviceParams;
        private HWTCParam _paramsToUpload;
        DispatcherTimer _timeoutTimer = null;
        private Worker _worker;
        private State _state = State.None;
        /// <summary>
        /// Queue of commands yet to be sent
        /// </summary>
        private Queue<HWTCCommand> _commandQueue = new Queue<HWTCCommand>();
        /// <summary>
        /// Commands already sent whose values the device has not yet confirmed. Entries leave
        /// through Finish, Error or Cancel in the reply handler, or through Stop.
        /// </summary>
        private List<HWTCCommandTask> _runningCommands = new List<HWTCCommandTask>();
        /// <summary>
        /// The outstanding parameter request. SendNext only issues a new one when this is null, and
        /// the reply handler clears it once a reply arrives.
        /// </summary>
        private HWTCCommandTask _getParamTask;
        private HWTCCommandTask _clearTimersTask;
        private HWTCCommandTask _eepromTask;
        /// <summary>
        /// The percentage is _currentProgress / _progressTotal. The total starts at 50 until the
        /// command count is known, then becomes twice the command count plus 2.
        /// </summary>
        private int _progressTotal = 0;
        private int _currentProgress = 0;

        public HWTCParam ActualDeviceParams
        {
            get { return _actualDeviceParams; }
        }

        public HWTCParam ParamsToUpload
        {
            get { return _paramsToUpload; }
            set { _paramsToUpload = value; }
        }

        public event Action<int> Progress;

        public event Action Finished;

        public event Action<string> Error;

        /// <summary>
        /// App.logger must already exist, since its Log method is bound here and every Log call
        /// goes to it.
        /// </summary>
        public SettingsUploader(Worker worker)
        {
            _worker = worker;
            this.Logging += App.logger.Log;
        }

        #region Public methods
        private void AddCommand(HWTCCommand cmd)
        {
            _commandQueue.Enqueue(cmd);
        }

        /// <summary>
        /// Always returns true. Handlers are attached here and removed only by Stop, which
        /// OnFinished and OnError call, so each start should end in one of those before the next.
        /// The two ProgressIncrement calls put progress at 2 of 50 (4%) before any reply.
        /// </summary>
        public bool StartUploading(bool eraseCounters = false)
        {
            _commandQueue.Clear();
            if (_eepromTask != null)
            {
                if (_eepromTask.State == HWTCCommandTask.TaskState.Running)
                    _eepromTask.Cancel();
                _eepromTask = null;
            }

            _worker.OnUpdateHWTCData += _worker_OnUpdateHWTCData;
            _worker.OnUpdateHWTCParam += _worker_OnUpdateHWTCParam;

            _currentProgress = 0;
            _progressTotal = 50;
            ProgressIncrement();
            GetParams();
            _state = State.WaitingForInitialParams;
            ProgressIncrement();
            
            if (eraseCounters)
            {
                // Clearing counters runs as its own task and is not put in _runningCommands, so it
                // neither delays completion nor counts toward progress.
                _clearTimersTask = new HWTCCommandTask(_worker, HWTCCommand.CreateCommand_ClearCounters(), TimeSpan.Zero);
                _clearTimersTask.Start();
            }

            // Replies never reset this timer; only Stop stops it. So the whole upload, not each
            // step, must finish within 60 seconds of this call.
            _timeoutTimer = new DispatcherTimer();
            _timeoutTimer.Interval = TimeSpan.FromSeconds(60);
            _timeoutTimer.Tick += _timeoutTimer_Tick;
            _timeoutTimer.Start();

            return true;
        }

     
        #endregion
        #region Private methods

        /// <summary>
        /// Each call replaces _getParamTask with a new task, passing a 3-second timespan and a
        /// count of 3 to HWTCCommandTask.
        /// </summary>
        private void GetParams()
        {
            //We will get new params to make sure were up to date
            _getParamTask = new HWTCCommandTask(_worker, HWTCCommand.CreateCommand_GetParam(), TimeSpan.FromSeconds(3), 3);
            _getParamTask.Start();
        }

        /// <summary>
        /// Stops and drops the timer before OnError, so the null check in Stop finds nothing left
        /// to stop.
        /// </summary>
        void _timeoutTimer_Tick(object sender, EventArgs e)
        {
            _timeoutTimer.Stop();
            _timeoutTimer = null;
            OnError("Upload failed. Is the device properly connected?");
        }

        /// <summary>
        /// Called once per data event, so queued commands go out one per event in the order
        /// GenerateCommands added them. Each sent command gets a 10-second timespan and a count of
        /// 3 and adds one progress step. With the queue empty and no parameter request outstanding,
        /// it asks for parameters so running tasks can be confirmed.
        /// </summary>
        private void SendNext()
        {
            if (_commandQueue.Count > 0)
            {
                var next = _commandQueue.Dequeue();
                HWTCCommandTask task = new HWTCCommandTask(_worker, next, TimeSpan.FromSeconds(10), 3);
                _runningCommands.Add(task);
                task.Start();
                ProgressIncrement();
            }
            else
            {
                if (_getParamTask == null)
                    GetParams();
            }
        }

        /// <summary>
        /// Returns false when either parameter set is null or nothing differs, leaving the queue
        /// empty. Doubles are compared with HSFEquals and other fields with !=, and each differing
        /// field yields one command carrying the target value. For example, if only SetPoint and
        /// PumpTimeout differ, the queue holds two commands in that order.
        /// </summary>
        private bool GenerateCommands()
        {
            _commandQueue.Clear();

            if (_actualDeviceParams == null || _paramsToUpload == null)
                return false;

            var tmpActualParams = _actualDeviceParams;
            var tmpParamsToUpload = _paramsToUpload;

            //Compose Update command queue
            if (!tmpActualParams.SetPoint.HSFEquals(tmpParamsToUpload.SetPoint))
                AddCommand(HWTCCommand.CreateCommand_SetPoint(_paramsToUpload.SetPoint));

            // Pressure mode and value travel in one command, so a change to either sends both.
            if (tmpActualParams.PressureMode != tmpParamsToUpload.PressureMode ||
                !tmpActualParams.Pressure.HSFEquals(tmpParamsToUpload.Pressure))
                AddCommand(HWTCCommand.CreateCommand_SetPressure(_paramsToUpload.PressureMode, _paramsToUpload.Pressure));

            if (!tmpActualParams.WarmupBoost.HSFEquals(tmpParamsToUpload.WarmupBoost))
                AddCommand(HWTCCommand.CreateCommand_SetWarmupBoost(_paramsToUpload.WarmupBoost));

            if (tmpActualParams.EcoMode != tmpParamsToUpload.EcoMode)
                AddCommand(HWTCCommand.CreateCommand_SetLegionella(_paramsToUpload.EcoMode));

            if (!tmpActualParams.DHReturnLimit.HSFEquals(tmpParamsToUpload.DHReturnLimit))
                AddCommand(HWTCCommand.CreateCommand_SetDHReturnLimit(_paramsToUpload.DHReturnLimit));

            if (!tmpActualParams.HESupply.HSFEquals(tmpParamsToUpload.HESupply))
                AddCommand(HWTCCommand.CreateCommand_SetHESupply(_paramsToUpload.HESupply));

            if (tmpActualParams.PumpTimeout != tmpParamsToUpload.PumpTimeout)
                AddCommand(HWTCCommand.CreateCommand_SetPumpTimeout(_paramsToUpload.PumpTimeout));

            if(tmpActualParams.DHWExchangerAntiLegionella != tmpParamsToUpload.DHWExchangerAntiLegionella)
                AddCommand(HWTCCommand.CreateCommand_SetAntiLegionella(Convert.ToBoolean(_paramsToUpload.DHWExchangerAntiLegionella)));

            if(tmpActualParams.DHWExchangerEcoHeatTime != tmpParamsToUpload.DHWExchangerEcoHeatTime)
                AddCommand(HWTCCommand.CreateCommand_SetEcoHeatTime(_paramsToUpload.DHWExchangerEcoHeatTime));

            if (!tmpActualParams.DHWExchangerEcoHeatTemperature.HSFEquals(tmpParamsToUpload.DHWExchangerEcoHeatTemperature))
                AddCommand(HWTCCommand.CreateCommand_SetEcoHeatTemperature(_paramsToUpload.DHWExchangerEcoHeatTemperature));

            if (!tmpActualParams.CHHeaterCurveSlope.HSFEquals(tmpParamsToUpload.CHHeaterCurveSlope))
                AddCommand(HWTCCommand.CreateCommand_SetHeaterCurveK(_paramsToUpload.CHHeaterCurveSlope));

            if (!tmpActualParams.CHHeaterCurveDisplacement.HSFEquals(tmpParamsToUpload.CHHeaterCurveDisplacement))
                AddCommand(HWTCCommand.CreateCommand_SetHeaterCurveOffset(_paramsToUpload.CHHeaterCurveDisplacement));
			
            // Pump protection is compared only when the device reports having the feature;
            // otherwise a difference there produces no command.
            if (_actualDeviceParams.HasPumpProtectionFeature())
                if (tmpActualParams.PumpProtection != tmpParamsToUpload.PumpProtection)
                    AddCommand(HWTCCommand.CreateCommand_SetPumpProtection(_paramsToUpload.PumpProtection));

            return _commandQueue.Count > 0;
        }

        

        /// <summary>
        /// Runs on every parameter reply while attached, in two roles. The first reply after
        /// StartUploading builds the command queue. Later replies confirm sent commands by
        /// comparing each running task's value with the reported one.
        /// </summary>
        void _worker_OnUpdateHWTCParam(object sender, HWTCParamEventArgs e)
        {
            // A reply with no request outstanding (answered twice, or unsolicited) finds no task.
            if (_getParamTask != null && _getParamTask.State == HWTCCommandTask.TaskState.Running)
            {
                _getParamTask.Finish();
                _getParamTask = null;
            }
            
            _actualDeviceParams = e.hwtc_param;

            if (_state == State.None)
                return;

            if (_state == State.WaitingForInitialParams)
            {
                // When nothing differs, OnFinished calls Stop, which resets the state to None.
                var commandsExist = GenerateCommands();
                if (!commandsExist)
                {
                    OnFinished();
                    return;
                }

                // Two steps per command (sent and confirmed) plus the two already taken in
                // StartUploading. With three commands the total is 8, and progress reaches 8 of 8
                // after three sends and three confirmations.
                _progressTotal = _commandQueue.Count * 2 + 2;
                // No command is sent yet; the first one goes out on the next data event.
                _state = State.WaitingForUpload;
            }

            else
            {
                //state should be either WaitingForUpload or Uploading
                lock (_commandQueue)
                {
                    // Walks backwards so RemoveAt does not shift entries not yet visited.
                    for (int x = _runningCommands.Count - 1; x >= 0; x--)
                    {
                        HWTCCommandTask t = _runningCommands[x];

                        switch (t.Command.CommandType)
                        {

                            #region SETTINGS
                            case HWTCCommandType.SETPOINT:
                                HandleResultDouble(t, e.hwtc_param.SetPoint);
                                break;

                            case HWTCCommandType.PRESSURE:
                                HandleResultPressure(t, e.hwtc_param.PressureMode, e.hwtc_param.Pressure);
                                break;

                            case HWTCCommandType.WARMUPBOOST:
                                HandleResultDouble(t, e.hwtc_param.WarmupBoost);
                                break;

                            case HWTCCommandType.LEGIONELLA:
                                HandleResultLegionella(t, e.hwtc_param.EcoMode);
                                break;

                            case HWTCCommandType.DHRETURNLIMIT:
                                HandleResultDouble(t, e.hwtc_param.DHReturnLimit);
                                break;

                            case HWTCCommandType.HESUPPLY:
                                HandleResultDouble(t, e.hwtc_param.HESupply);
                                break;

                            case HWTCCommandType.SETPUMPTIMEOUT:
                                HandleResultInt32(t, e.hwtc_param.PumpTimeout);
                                break;

                            case HWTCCommandType.SETDHWEXCHANGERANTILEGIONELLA:
                                HandleResultBool(t, Convert.ToBoolean(e.hwtc_param.DHWExchangerAntiLegionella));
                                break;

                            case HWTCCommandType.SETDHWEXCHANGERECOHEAT_TIME:
                                HandleResultInt32(t, e.hwtc_param.DHWExchangerEcoHeatTime);
                                break;

                            case HWTCCommandType.SETDHWEXCHANGERECOHEAT_TEMPERATURE:
                                HandleResultDouble(t, e.hwtc_param.DHWExchangerEcoHeatTemperature);
                                break;

                            case HWTCCommandType.SETHEATERCURVE_K:
                                HandleResultDouble(t, e.hwtc_param.CHHeaterCurveSlope);
                                break;

                            case HWTCCommandType.SETHEATERCURVE_OFFSET:
                                HandleResultDouble(t, e.hwtc_param.CHHeaterCurveDisplacement);
                                break;

                            case HWTCCommandType.SETPUMPPROTECTION:
                                HandleResultBool(t, e.hwtc_param.PumpProtection);
                                break;

                            case HWTCCommandType.GETPARAM:
                                t.Finish();
                                break;
                                #endregion
                        }
                        // A task still Running after its handler stays in the list and is checked
                        // again on the next reply.
                        if (t.State == HWTCCommandTask.TaskState.Finished)
                        {
                            ProgressIncrement();
                            _runningCommands.RemoveAt(x);
                        }
                        else if (t.State == HWTCCommandTask.TaskState.Error ||
                                 t.State == HWTCCommandTask.TaskState.Cancelled)
                        {
                            ProgressIncrement();
                            _runningCommands.RemoveAt(x);
                            // A Cancelled task is dropped silently, but an Error ends the whole
                            // upload. OnError has already called Stop, so returning skips the
                            // Store command.
                            if (t.State == HWTCCommandTask.TaskState.Error)
                            {
                                Log(System.Diagnostics.TraceLevel.Error, "Error uploading setting: {0}", t.Command.CommandType);
                                OnError("Upload failed. Unkown problem.");
                                // One of uploads went wrong
                                return;
                            }
                        }

                    }

                    if (_runningCommands.Count != 0 && _commandQueue.Count == 0)
                    {
                        //Ask for settings if at least last command was sent
                        GetParams();
                    }
                    // Store is sent directly through the worker rather than as a tracked task, so
                    // its result is not awaited. OnFinished then detaches the handlers.
                    if(_runningCommands.Count == 0)
                    {
                        // Cleanup and notify any subscribers that we finished
                        _worker.SendCommand(HWTCCommand.CreateCommand_Store());
                        OnFinished();
                    }
                }

            }

        }

        /// <summary>
        /// Cancels and removes every running task, empties the queue, stops the timer and detaches
        /// both worker handlers, so later replies reach no handler here. Tasks held only in
        /// _getParamTask or _clearTimersTask are left as they are.
        /// </summary>
        public void Stop()
        {
            for (int x = _runningCommands.Count - 1; x >= 0; x--)
            {
                HWTCCommandTask t = _runningCommands[x];
                t.Cancel();
                _runningCommands.RemoveAt(x);
            }
            _commandQueue.Clear();
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer = null;
            }
            _worker.OnUpdateHWTCData -= _worker_OnUpdateHWTCData;
            _worker.OnUpdateHWTCParam -= _worker_OnUpdateHWTCParam;
            _state = State.None;
        }

        /// <summary>
        /// Stop runs before the event, so subscribers see a detached uploader with state None.
        /// </summary>
        private void OnError(string message)
        {
            Stop();
            Log(System.Diagnostics.TraceLevel.Error, message);
            if (Error != null)
                Error(message);
        }
        /// <summary>
        /// Also reached straight from the first reply when nothing differs, in which case neither a
        /// setting command nor Store is sent.
        /// </summary>
        private void OnFinished()
        {
            Stop();
            Log(System.Diagnostics.TraceLevel.Info, "Settings upload fininshed");
            if (Finished != null)
                Finished();
        }

        /// <summary>
        /// The command data is expected as four bytes with the mode in the first. For example, a
        /// mode whose enum value is 2 matches only data {2,0,0,0]. A mismatch leaves the task
        /// running for the next reply.
        /// </summary>
        private void HandleResultLegionella(HWTCCommandTask item, HWTCParam.EcoModeEnum value)
        {
            byte[] data = new byte[] { (byte)value, 0, 0, 0 };
            if (item.Command.Data.SequenceEqual(data))
            {
                //Acknowledge
                item.Finish();
                Log(System.Diagnostics.TraceLevel.Verbose, "Setting upload complete: ({0})", item.Command.CommandType);
            }
            else
            {
                Log(System.Diagnostics.TraceLevel.Warning, "Setting upload waiting: ({0})", item.Command.CommandType);
            }
        }


        /// <summary>
        /// With pressure mode off, the command counts as confirmed only if its data is four 0xFF
        /// bytes. With it on, the reported pressure must equal the command's double under
        /// HSFEquals. Any other case falls through to the waiting log and keeps the task running.
        /// </summary>
        private void HandleResultPressure(HWTCCommandTask item, bool pressureMode, double pressure)
        {
            if (!pressureMode)
            {
                if (item.Command.Data.SequenceEqual(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }))
                {
                    //Acknowledge
                    item.Finish();
                    Log(System.Diagnostics.TraceLevel.Verbose, "Setting upload complete: ({0})", item.Command.CommandType);
                    return;
                }
            }
            else
            {
                if (pressure.HSFEquals(item.Command.GetDouble()))
                {
                    //Acknowledge
                    item.Finish();
                    Log(System.Diagnostics.TraceLevel.Verbose, "Setting upload complete: ({0})", item.Command.CommandType);
                    return;
                }
            }
            Log(System.Diagnostics.TraceLevel.Warning, "Setting upload waiting: ({0})", item.Command.CommandType);
        }
        /// <summary>
        /// Confirms when the reported double equals the command's value under HSFEquals; otherwise
        /// the task stays running.
        /// </summary>
        private void HandleResultDouble(HWTCCommandTask item, double value)
        {
            if (value.HSFEquals(item.Command.GetDouble()))
            {
                //Acknowledge
                item.Finish();
                Log(System.Diagnostics.TraceLevel.Verbose, "Setting upload complete: ({0})", item.Command.CommandType);
            }
            else
            {
                Log(System.Diagnostics.TraceLevel.Warning, "Setting upload waiting: ({0})", item.Command.CommandType);
            }
        }
        /// <summary>
        /// Only an exact integer match against the command's value confirms the task.
        /// </summary>
        private void HandleResultInt32(HWTCCommandTask item, int value)
        {
            if (value == item.Command.GetInt32())
            {
                //Acknowledge
                item.Finish();
                Log(System.Diagnostics.TraceLevel.Verbose, "Setting upload complete: ({0})", item.Command.CommandType);
            }
            else
            {
                Log(System.Diagnostics.TraceLevel.Warning, "Setting upload waiting: ({0})", item.Command.CommandType);
            }
        }
        /// <summary>
        /// Confirms when the reported flag equals the command's boolean.
        /// </summary>
        private void HandleResultBool(HWTCCommandTask item, bool value)
        {
            if(value == item.Command.GetBool())
            {
                //Acknowledge
                item.Finish();
                Log(System.Diagnostics.TraceLevel.Verbose, "Setting upload complete: ({0})", item.Command.CommandType);
            }
            else
            {
                Log(System.Diagnostics.TraceLevel.Warning, "Setting upload waiting: ({0})", item.Command.CommandType);
            }
        }

        /// <summary>
        /// Data events drive sending, because each one calls SendNext. That includes events
        /// arriving during WaitingForInitialParams, when the empty queue and the outstanding
        /// parameter request make SendNext do nothing.
        /// </summary>
        void _worker_OnUpdateHWTCData(object sender, HWTCDataEventArgs e)
        {
            //Prevent eeprom store command from triggering this
            if (_state == State.WaitingForUpload)
            {
                _state = State.Uploading;
            }

            SendNext();
        }
        #endregion

        /// <summary>
        /// The int cast truncates the percentage: 1 of 8 is 12.5 and reports 12.
        /// </summary>
        private void ProgressIncrement()
        {
            _currentProgress++;
            if (Progress != null)
                Progress((int)(((double)_currentProgress / _progressTotal) * 100));
        }

        public event LoggerLib.OnLogging Logging;

        /// <summary>
        /// messageObj is turned into a format string and filled with args. Without Logging
        /// subscribers, the text goes to System.Diagnostics.Trace instead.
        /// </summary>
        void Log(System.Diagnostics.TraceLevel Level, object messageObj, params object[] args)
        {
            string message = messageObj.ToString();
            string s = String.Format(message, args);

            if (Logging != null)
                Logging(Level, s);
            else
                System.Diagnostics.Trace.WriteLine(s);
        }
    }
}
