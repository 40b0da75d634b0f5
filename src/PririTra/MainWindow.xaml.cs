/*
 * Auto-detects the cable at load and starts a Worker on a background thread for its COM port. The
 * worker's events are marshalled onto the UI thread to update the data, version, error and
 * connection displays. Once the connection quality is Good and no settings have been read yet, it
 * asks the device for its parameters, and ShowParams stores them and fills the edit boxes. Upload
 * builds parameters from the stored ones plus the box values and hands them to SettingsUploader,
 * whose Finished and Error events clear _uploading. Closing stops the uploader and then the
 * worker, waits for the worker thread and disposes the worker.
 */
using HWTCLib;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace PririTra
{
    /// <summary>
    /// Detects the cable, runs a Worker on its port, shows what the device sends and uploads the
    /// edited settings through SettingsUploader.
    /// </summary>
    public partial class MainWindow : Window
    {
        private Worker _worker;
        private Thread _workerThread;
        private SettingsUploader _uploader;
        /// <summary>
        /// Last parameters received from the device. It is null until the first reply, which gates
        /// the one-time request in ShowConnection and blocks Upload.
        /// </summary>
        private HWTCParam _deviceParams;
        /// <summary>
        /// True while an upload runs, so that parameter replies during it do not overwrite the
        /// user's entries in the boxes.
        /// </summary>
        private bool _uploading = false;

        public DelegateCommand UploadCommand { get; private set; }

        public MainWindow()
        {
            InitializeComponent();
            UploadCommand = new DelegateCommand(Upload);
            // Lists every EcoModeEnum value, so ShowParams and Upload can set and read
            // SelectedItem directly as the enum value.
            EcoModeBox.ItemsSource = Enum.GetValues(typeof(HWTCParam.EcoModeEnum));
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FTDIdetect detect = new FTDIdetect();
            detect.Logging += App.logger.Log;
            // If no device is found, the method returns before _worker is assigned, and
            // Window_Closing relies on that null to skip shutdown.
            if (!detect.AutoDetectFTDI("HWTC"))
            {
                UIService.Current.ShowError(detect.GetError());
                return;
            }

            _worker = new Worker();
            _worker.ComPort = detect.GetCOMPort();
            _worker.SetPath(App.file_path);
            _worker.Logging += App.logger.Log;
            _worker.OnUpdateHWTCData += (s, a) => UIService.Current.InvokeOnUI(() => ShowData(a.hwtc_data));
            _worker.OnUpdateHWTCParam += (s, a) => UIService.Current.InvokeOnUI(() => ShowParams(a.hwtc_param));
            // Select's index overload pairs each counter with its position, which becomes the
            // Alarm column. For example, counters [0, 3] become the rows (0, 0) and (1, 3).
            _worker.OnUpdateHWTCStat += (s, a) => UIService.Current.InvokeOnUI(() => Errors.ErrorGrid.ItemsSource = a.hwtc_stat.hwtc_Counters.Select((count, alarm) => new { Alarm = alarm, Count = count }).ToList());
            _worker.OnConnectionqualityChanged += (s, a) => UIService.Current.InvokeOnUI(() => ShowConnection(a.ConnectionQuality));

            _uploader = new SettingsUploader(_worker);
            _uploader.Progress += p => UIService.Current.InvokeOnUI(() => UploadProgress.Value = p);
            _uploader.Finished += () => { _uploading = false; UIService.Current.ShowInfo("Settings uploaded."); };
            _uploader.Error += m => { _uploading = false; UIService.Current.ShowError(m); };

            _workerThread = new Thread(_worker.DoWork);
            // As a background thread, it does not keep the process alive on its own.
            _workerThread.IsBackground = true;
            _workerThread.Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_worker == null)
                return;
            // The uploader, which was given the worker, is stopped first. The worker is then asked
            // to stop, and Join waits for DoWork to return before Dispose runs.
            _uploader.Stop();
            _worker.RequestStop();
            _workerThread.Join();
            _worker.Dispose();
        }

        private void ShowConnection(ConnectionQualityEventArgs.Quality quality)
        {
            ConnectionText.Text = "Connection: " + quality;
            // The settings start from the device's own values, so they are asked for once.
            if (quality == ConnectionQualityEventArgs.Quality.Good && _deviceParams == null)
                _worker.SendCommand(HWTCCommand.CreateCommand_GetParam());
        }

        private void ShowData(HWTCData d)
        {
            DataText.Text = String.Format("Tap {0:0.0} °C {1:0.00} l/min, DH {2:0.0} °C, setpoint {3:0.0} °C, alarm {4}",
                d.hwtc_temperature_TappingwaterTemp, d.hwtc_flow_TappingwaterFlow,
                d.hwtc_temperature_DistrictHeatingTemp, d.hwtc_control_SetPoint, d.hwtc_alarm_status);
        }

        private void ShowParams(HWTCParam p)
        {
            // Stored even during an upload, so the version text and the base for the next Upload
            // stay current.
            _deviceParams = p;
            VersionText.Text = "Version " + p.Version + ", serial " + p.CpuSerial;
            if (_uploading)
                return;
            SetPointBox.Text = p.SetPoint.ToString();
            PressureModeBox.IsChecked = p.PressureMode;
            PressureBox.Text = p.Pressure.ToString();
            WarmupBoostBox.Text = p.WarmupBoost.ToString();
            EcoModeBox.SelectedItem = p.EcoMode;
            DHReturnLimitBox.Text = p.DHReturnLimit.ToString();
            HESupplyBox.Text = p.HESupply.ToString();
            PumpTimeoutBox.Text = p.PumpTimeout.ToString();
            AntiLegionellaBox.IsChecked = Convert.ToBoolean(p.DHWExchangerAntiLegionella);
            EcoHeatTimeBox.Text = p.DHWExchangerEcoHeatTime.ToString();
            EcoHeatTemperatureBox.Text = p.DHWExchangerEcoHeatTemperature.ToString();
            CurveKBox.Text = p.CHHeaterCurveSlope.ToString();
            CurveOffsetBox.Text = p.CHHeaterCurveDisplacement.ToString();
            PumpProtectionBox.IsChecked = p.PumpProtection;

            // The heating and pump-protection controls collapse when the parameters lack those
            // features. Upload checks the same predicates, so hidden boxes are never parsed.
            Visibility heating = p.HasHeatingSettings() ? Visibility.Visible : Visibility.Collapsed;
            CurveKLabel.Visibility = CurveKBox.Visibility = heating;
            CurveOffsetLabel.Visibility = CurveOffsetBox.Visibility = heating;
            Visibility pump = p.HasPumpProtectionFeature() ? Visibility.Visible : Visibility.Collapsed;
            PumpProtectionLabel.Visibility = PumpProtectionBox.Visibility = pump;
        }

        private void Upload(object parameter)
        {
            if (_uploader == null || _deviceParams == null)
            {
                UIService.Current.ShowError("No settings have been read from the device yet.");
                return;
            }
            try
            {
                // Built from the last device parameters. Only the fields assigned below take their
                // values from the boxes.
                HWTCParam p = new HWTCParam(_deviceParams);
                p.SetPoint = double.Parse(SetPointBox.Text);
                p.PressureMode = PressureModeBox.IsChecked == true;
                p.Pressure = double.Parse(PressureBox.Text);
                p.WarmupBoost = double.Parse(WarmupBoostBox.Text);
                p.EcoMode = (HWTCParam.EcoModeEnum)EcoModeBox.SelectedItem;
                p.DHReturnLimit = double.Parse(DHReturnLimitBox.Text);
                p.HESupply = double.Parse(HESupplyBox.Text);
                p.PumpTimeout = int.Parse(PumpTimeoutBox.Text);
                // Stored as the integer 1 or 0, which ShowParams turns back into a checkbox state
                // through Convert.ToBoolean.
                p.DHWExchangerAntiLegionella = AntiLegionellaBox.IsChecked == true ? 1 : 0;
                p.DHWExchangerEcoHeatTime = int.Parse(EcoHeatTimeBox.Text);
                p.DHWExchangerEcoHeatTemperature = double.Parse(EcoHeatTemperatureBox.Text);
                if (p.HasHeatingSettings())
                {
                    p.CHHeaterCurveSlope = double.Parse(CurveKBox.Text);
                    p.CHHeaterCurveDisplacement = double.Parse(CurveOffsetBox.Text);
                }
                if (p.HasPumpProtectionFeature())
                    p.PumpProtection = PumpProtectionBox.IsChecked == true;
                _uploader.ParamsToUpload = p;
            }
            catch (FormatException ex)
            {
                // A box that fails to parse lands here before ParamsToUpload is assigned, so
                // nothing new is handed over and _uploading stays false.
                UIService.Current.ShowError(ex.Message);
                return;
            }
            // Set before starting, so parameter replies that arrive mid-upload leave the user's
            // edits in place.
            _uploading = true;
            _uploader.StartUploading();
        }
    }
}
