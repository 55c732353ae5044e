using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.AirKnife;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.EnvironmentalMeasurement;
using BioAssemblyBot.Core.EnvironmentalMeasurement.Devices;
using BioAssemblyBot.Core.GantryController;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.LightController.CALBETOR;
using BioAssemblyBot.Core.LightController.OmniCure_LX500;
using BioAssemblyBot.Core.LinkController;
using BioAssemblyBot.Core.MotorController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCellStageProvider;
using BioAssemblyBot.Core.ToolSensor;
using BioAssemblyBot.Core.ToolSensor.CaptureDevices;
using BioAssemblyBot.Epson;
using Calbetor.Hardware.Ethernet;
using IxneMex.Wrapper;
using MicrocontrollerStandIn;
using QuaviDex.Basic;
using QuaviDex.Basic.Automation;

namespace ZENSAZA
{
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var settings = ConfigurationManager.AppSettings;

            var licensing = new Licensing(settings["Manufacturer"], settings["Product"], settings["Version"], settings["LicensingEndPoint"],
                                          settings["Metadata"], settings["LicenseFilePath"]);
            if (!licensing.VerifyLicense())
            {
                Console.Error.WriteLine(settings["Product"] + " is not licensed on this machine; it stops.");
                return 1;
            }

            // The other parts are created and started here, after the licence gate, as each comes in.

            // The robot core (011) on calibration_<CalibrationSuffixBot>.xml: the Epson controller (012) as the robot
            // provider, the microcontroller board (the stand-in here) and the GPIO services, the light controllers,
            // the single-cell tool, the motor service, then the physical model built from the calibration and the
            // conductor that runs the orchestrations.
            var calibration = CalibrationValues.GetReadOnly();
            IPEndPoint EndPoint(string key) => IPHelper.ParseIpEndPoint(settings[key]);
            var robotProvider = new EpsonParallel(EndPoint("EpsonRemoteEthernetEndPoint"), settings["EpsonRemoteEthernetPassword"],
                EndPoint("EpsonSpelEndPoint"), EndPoint("EpsonStatusEndPoint"), EndPoint("EpsonPointsEndPoint"), EndPoint("EpsonHealthEndPoint"), calibration);
            var microcontroller = new MicrocontrollerBoard(calibration.Channels);
            microcontroller.Connect();
            var io = new GpioManager(robotProvider, microcontroller, calibration);
            robotProvider.SetGpioManager(io);
            // The two-camera tool sensor, when the calibration enables it: the camera service or the USB cameras.
            var toolSensorCalibration = calibration.ToolSensor;
            DualCameraToolSensor toolSensor = null;
            if (toolSensorCalibration.Enabled)
            {
                var images = new DctsDiagnosticImageStore(Path.Combine(Path.GetTempPath(), "ZENSAZA", "ToolSensor"), toolSensorCalibration.DiagnosticsEnabled);
                var timeout = TimeSpan.FromMilliseconds(toolSensorCalibration.CameraTimeout);
                var resetTimeout = TimeSpan.FromSeconds(toolSensorCalibration.CameraResetTimeoutSeconds);
                var retryInterval = TimeSpan.FromMilliseconds(toolSensorCalibration.WaitForRetryPeriodLength);
                IDualCameraToolSensorCaptureDevice cameras = toolSensorCalibration.UseCameraService
                    ? new DctsCaptureDevicePiHttp(toolSensorCalibration.CameraServiceBaseUri, timeout,
                        TimeSpan.FromSeconds(toolSensorCalibration.CameraStartUpDelayDurationSeconds), resetTimeout,
                        TimeSpan.FromSeconds(toolSensorCalibration.CameraControllerResetTimeoutSeconds), images, toolSensorCalibration.FrameWidth,
                        toolSensorCalibration.FrameHeight, robotProvider, calibration.Channels.OutputDigitalChannels, retryInterval, toolSensorCalibration.MaxCaptureRetries)
                    : new DctsCaptureDeviceEscapiUsb(toolSensorCalibration.CameraInitFailAllowed, toolSensorCalibration.Exposure, timeout, resetTimeout, images,
                        toolSensorCalibration.FrameWidth, toolSensorCalibration.FrameHeight, robotProvider, calibration.Channels.OutputDigitalChannels,
                        retryInterval, toolSensorCalibration.MaxCaptureRetries);
                toolSensor = new DualCameraToolSensor(cameras, robotProvider, toolSensorCalibration, calibration.Channels, images);
            }
            // The dispenser the calibration names (none when it has no dispenser section).
            var dispenser = DispenserFactory.CreateDispenser(calibration, robotProvider);
            var motorEndPoint = EndPoint("MotorControlEndPoint");
            var physical = new PhysicalProvider(robotProvider, microcontroller, io, calibration, dispenser: dispenser, toolSensor: toolSensor,
                lightHeadController: new OmniCureDigitalLightController(robotProvider, calibration),
                ringLightController: new CalbetorDigitalLightController(io),
                motorController: new MotorControllerClient(motorEndPoint.Address.ToString(), motorEndPoint.Port),
                singleCellProvider: new SingleCellProvider(robotProvider, io, new SingleCellStageProvider()));
            robotProvider.Robot = (Robot)physical.Robot;
            // The inputs are polled once the physical model hears them: a tool already on the arm is then seen as a change.
            io.Run();
            dispenser?.StartCommunicationThread(physical);
            var conductor = new Conductor();
            var toolProxy = new ToolTcpProxy(calibration.ToolTcpProxy, microcontroller, physical);

            // The services used directly by the orchestrations: gantry, link, air knife, environment sensors.
            var gantryEndPoint = EndPoint("GantryEndPoint");
            var gantry = new GantryControllerClient(settings["GantryId"], gantryEndPoint.Address.ToString(), gantryEndPoint.Port.ToString(), robotProvider, physical);
            var linkEndPoint = EndPoint("LinkEndPoint");
            var link = new LinkControllerClient(settings["LinkName"], settings["LinkId"], linkEndPoint.Address.ToString(), linkEndPoint.Port.ToString());
            var airKnife = new AirKnifeProvider();
            var environment = ExplorIrNetwork.Start(calibration.EnvironmentalMeasurement.ExplorIrNetwork,
                new EnvironmentalMeasurementLogger(Path.Combine(Path.GetTempPath(), "ZENSAZA", "EnvironmentalMeasurements")));

            // QuaviDex Basic on the board its settings name (the stand-in board here: discovery needs WMI),
            // served to automation clients until stopped.
            IGCodeInterpreter board = new QuaviDexBoard.StubBoard(settings["QuaviDexBoardDrive"]);
            var basic = new QuaviDexBasic(board);
            using (var host = new AutomationHost(basic))
            {
                string project = null;
                host.OpenZensazaProjectFileRequested += path => project = path;
                host.StartPrintRequested += () => basic.RunAsync(project);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }

            return 0;
        }
    }
}
