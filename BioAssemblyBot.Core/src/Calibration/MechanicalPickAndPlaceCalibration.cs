namespace BioAssemblyBot.Core.Calibration
{

    using log4net;

    using System;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// A calibrated definition of the functional ranges and relationships of the mechanical syringe-less pick and place system.
    /// </summary>
    [Serializable]
    public sealed class MechanicalPickAndPlaceCalibration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MechanicalPickAndPlaceCalibration"/> class.
        /// Defines a new profile of parameters for the mechanical, syringe-less pick and place system.
        /// </summary>
        public MechanicalPickAndPlaceCalibration()
        {

        }

        /// <summary>
        /// Gets or sets the path to the Mechanical PickAndPlace Microservice for the mechanical pick and place.
        /// </summary>
        public string PickAndPlaceServiceAddress { get; set; } = "localhost";

        /// <summary>
        /// Gets or sets the path to the Motor Controller Microservice for the mechanical pick and place.
        /// </summary>
        public string MotorControllerServiceAddress { get; set; } = "localhost";

        /// <summary>
        /// Gets or sets our device identifier for the gripper axis on the Motor Controller Microservice.
        /// </summary>
        public string PickAndPlaceDeviceIdentifier { get; set; } = "4";

        /// <summary>
        /// Gets or sets the axis number for the gripper axis on the Motor Controller Microservice.
        /// </summary>
        public int PickAndPlaceAxisNumber { get; set; }

        /// <summary>
        /// Gets or sets the expected position of the Gripper while in the Storage rack.
        /// </summary>
        public double GripperPositionInStorage { get; set; } = 35;

        /// <summary>
        /// Gets or sets the fast-speed at which we want to use in the motor control of the gripper.
        /// </summary>
        public double FastSpeed { get; set; } = 125;

        /// <summary>
        /// Gets or sets the amount of time we will wait between retries when the gripper motor is stalled while issuing a grip command.
        /// </summary>
        public int GripperStallTimeout { get; set; } = 10000;

        /// <summary>
        /// Gets or sets the frequency at which we poll the Motor Controller Microservice to understand the position of the gripper.
        /// </summary>
        public int CheckGripperPositionFrequency { get; set; } = 500;

        /// <summary>
        /// Gets or sets the amount of variance we allow for in the expected versus actual position of the gripper.
        /// </summary>
        public double GripperPositionTolerance { get; set; } = 0.75;
        
        /// <summary>
        /// Gets or sets the maximum amount of times we will try re-download a path to the Motor Controller.
        /// </summary>
        public int PathDownloadRetryMaxCount { get; set; } = 5;

        /// <summary>
        /// Gets or sets the maximum length of time we will wait for the Motor Controller to complete downloading a path.
        /// </summary>
        public int PathDownloadTimeout { get; set; } = 10000;

        /// <summary>
        /// Gets or sets the amount of run current we will apply to the motor.
        /// </summary>
        public double MotorRunCurrent { get; set; } = 564;

        /// <summary>
        /// Gets or sets the amount of run current we will apply to the motor during auto-sensing.
        /// </summary>
        public double MotorRunCurrentAutoSensing { get; set; } = 480;

        /// <summary>
        /// Gets or sets the maximum allowed position for the gripper.
        /// </summary>
        public double MaximumGripPosition { get; set; } = 35;

    }
}
