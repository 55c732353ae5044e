
namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// Enumerates GPIO channels available on a custom GPIO board for Privoto.
    /// </summary>
    public enum InputDigitalEnum
    {
        #region Original GPIO Board

        /// <summary>
        /// Indicates the state of the y-axis of the stage as measured by the tip sensor.
        /// </summary>
        Tip = -1002,


        /// <summary>
        /// Indicates the state of the dispense signal.
        /// </summary>
        Dispense = -1003,


        /// <summary>
        /// Indicates the state of solenoid Q2.
        /// </summary>
        DisplacementQ2 = -1004,


        /// <summary>
        /// Indicates the RC180 OK signal.
        /// </summary>
        RC180OK = -1005,

        #endregion Original GPIO Board

        #region Privoto GPIO Board


        /// <summary>
        /// Indicates if the Emergency Push Button is pushed.
        /// </summary>
        EmergencyPushButton = -1006,


        /// <summary>
        /// Indicates if the Left Door is Open
        /// </summary>
        LeftDoor = -1007,


        /// <summary>
        /// Indicates if the Left Front Door is Open
        /// </summary>
        LeftFrontDoor = -1008,


        /// <summary>
        /// Indicates if the Right Front Door is Open
        /// </summary>
        RightFrontDoor = -1009,


        /// <summary>
        /// Indicates if the Right Door is Open
        /// </summary>
        RightDoor = -1010,


        /// <summary>
        /// Indicates the state of the lights.
        /// </summary>
        Lights = -1011,


        /// <summary>
        /// Indicates if the All Doors Safety is Faulted
        /// </summary>
        AllDoorsSafety = -1012,


        /// <summary>
        /// Indicates if the Circuit Breaker 1 is faulted
        /// </summary>
        CircuitBreaker1 = -1013,


        /// <summary>
        /// Indicates if the Circuit Breaker 2 is faulted
        /// </summary>
        CircuitBreaker2 = -1014,


        /// <summary>
        /// Indicates if the Circuit Breaker 3 is faulted
        /// </summary>
        CircuitBreaker3 = -1015,

        /// <summary>
        /// Indicates if the Full Front Door is Open
        /// </summary>
        FullFrontDoor = -1016,


        /// <summary>
        /// Indicates if the Full Back Door is Open
        /// </summary>
        FullBackDoor = -1017,


        /// <summary>
        /// Indicates if the Benchtop Enclosure is Open
        /// </summary>
        BenchtopEnclosure = -1018,


        /// <summary>
        /// Indicates if the Light Curtain Door is Open
        /// </summary>
        LightCurtainFront = -1019,


        /// <summary>
        /// Indicates if the Safety Controller is Faulted
        /// </summary>
        SafetyController = -1020,


        /// <summary>
        /// Indicates if the Front Glovebox Door is Open
        /// </summary>
        FrontGlovebox = -1021,


        /// <summary>
        /// Indicates if the Back Glovebox Door is Open
        /// </summary>
        BackGlovebox = -1022,


        /// <summary>
        /// Indicates if the Left Glovebox Door is Open
        /// </summary>
        LeftGlovebox = -1023,


        /// <summary>
        /// Indicates if the Right Glovebox Door is Open
        /// </summary>
        RightGlovebox = -1024,


        /// <summary>
        /// Indicates if the Left Rear Enclosure Door is Open
        /// </summary>
        LeftRearEnclosureDoor = -1025,


        /// <summary>
        /// Indicates if the Right Rear Enclosure Door is Open
        /// </summary>
        RightRearEnclosureDoor = -1026,


        /// <summary>
        /// Indicates if the Maintenance Access Door is Open
        /// </summary>
        MaintenanceAccessDoor = -1027,


        /// <summary>
        /// Indicates if the Imager Door is Open
        /// </summary>
        ImagerDoor = -1028,


        /// <summary>
        /// Indicates if the Imager Enclosure Front Door is Open
        /// </summary>
        ImagerEnclosureFrontDoor = -1029,


        /// <summary>
        /// Indicates if the Imager Enclosure Left Door is Open
        /// </summary>
        ImagerEnclosureLeftDoor = -1030,


        /// <summary>
        /// Indicates if the Imager Enclosure Right Door is Open
        /// </summary>
        ImagerEnclosureRightDoor = -1031,


        /// <summary>
        /// Indicates if the Imager Enclosure Rear Door is Open
        /// </summary>
        ImagerEnclosureRearDoor = -1032,


        /// <summary>
        /// Indicates if the Imager All Doors Safety is Faulted
        /// </summary>
        ImagerAllDoorsSafety = -1033,


        /// <summary>
        /// Indicates if the Alternate Emergency Push Button is pushed and faulted
        /// </summary>
        AlternateEmergencyPushButton = -1034,


        /// <summary>
        /// Indicates if the Tool is on the arm
        /// </summary>
        ToolOnArm = -1035,

        /// <summary>
        /// Indicates that c-guard is running
        /// </summary>
        SafetyStatus = -1036,

        /// <summary>
        /// Indicates the safety status of the Imager.
        /// </summary>
        ImagerSafetyStatus = -1037,

        /// <summary>
        /// Indicates that if the Left Console E-Stop is depressed.
        /// </summary>
        EmergencyPushButtonLeft = -1038,

        /// <summary>
        /// Indicates that if the Right Console E-Stop is depressed.
        /// </summary>
        EmergencyPushButtonRight = -1039,

        /// <summary>
        /// Indicates that if the Back Console E-Stop is depressed.
        /// </summary>
        EmergencyPushButtonBack = -1040,

        /// <summary>
        /// Bay 1 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence1 = -1041,

        /// <summary>
        /// Bay 2 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence2 = -1042,

        /// <summary>
        /// Bay 3 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence3 = -1043,

        /// <summary>
        /// Bay 4 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence4 = -1044,

        /// <summary>
        /// Bay 5 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence5 = -1045,

        /// <summary>
        /// Bay 6 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence6 = -1046,

        /// <summary>
        /// Bay 7 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence7 = -1047,

        /// <summary>
        /// Bay 8 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence8 = -1048,

        /// <summary>
        /// Bay 9 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence9 = -1049,

        /// <summary>
        /// Bay 10 presence detection for the Ambient tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        AmbientBayToolPresence10 = -1050,

        /// <summary>
        /// Bay 1 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence1 = -1051,

        /// <summary>
        /// Bay 2 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence2 = -1052,

        /// <summary>
        /// Bay 3 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence3 = -1053,

        /// <summary>
        /// Bay 4 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence4 = -1054,

        /// <summary>
        /// Bay 5 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence5 = -1055,

        /// <summary>
        /// Bay 6 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence6 = -1056,

        /// <summary>
        /// Bay 7 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence7 = -1057,

        /// <summary>
        /// Bay 8 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence8 = -1058,

        /// <summary>
        /// Bay 9 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence9 = -1059,

        /// <summary>
        /// Bay 10 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence10 = -1060,

        /// <summary>
        /// Bay 11 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence11 = -1061,

        /// <summary>
        /// Bay 12 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence12 = -1062,

        /// <summary>
        /// Bay 13 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence13 = -1063,

        /// <summary>
        /// Bay 14 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence14 = -1064,

        /// <summary>
        /// Bay 15 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence15 = -1065,

        /// <summary>
        /// Bay 16 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence16 = -1066,

        /// <summary>
        /// Bay 17 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence17 = -1067,

        /// <summary>
        /// Bay 18 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence18 = -1068,

        /// <summary>
        /// Bay 19 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence19 = -1069,

        /// <summary>
        /// Bay 20 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence20 = -1070,

        /// <summary>
        /// Bay 21 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence21 = -1071,

        /// <summary>
        /// Bay 22 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence22 = -1072,

        /// <summary>
        /// Bay 23 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence23 = -1073,

        /// <summary>
        /// Bay 24 presence detection for the Universal tool bay, value of 1.0 verifies tool detection.
        /// </summary>
        UniversalBayToolPresence24 = -1074,

        #endregion Privoto GPIO Board

        /// <summary>
        /// Indicates that the channel is in an unknown state.
        /// </summary>
        Unknown = -9998,

        #region The following channels are all dead and the client is unable to connect.
        //Trying to connect to the following channels will cause the bot to blue screen!
        //Do not attempt on any release build!

        /// <summary>
        /// Indicates that the channel is a dead hardware channel and are unable to connect.
        /// </summary>
        DeadHardwareChannelDoNotUse = -9999,

        #endregion The following channels are all dead and the client is unable to connect.
    }
}
