using System;

namespace BioAssemblyBot.Core.Calibration.Gpio
{
    /// <summary>
    /// Enumerates GPIO channels available on a custom GPIO board for BioAssemblyBot
    /// </summary>
    [Serializable]
    public enum OutputDigitalEnum
    {
        #region Original GPIO Board

        /// <summary>
        /// Indicates that the robot arm tool and stage heating mode.
        /// </summary>
        StageHeatingMode = -1001,

        /// <summary>
        /// Indicates that the robot arm tool and stage cooling mode.
        /// </summary>
        StageCoolingMode = -1002,

        /// <summary>
        /// Indicates that the lights are on.
        /// </summary>
        Lights = -1003,

        /// <summary>
        /// Indicates restart of the robot arm
        /// </summary>
        ResetRobotController = -1004,

        /// <summary>
        /// Indicates that the robot arm is being told to stop.
        /// </summary>
        RequestStopFromRobotController = -1005,

        /// <summary>
        /// Combination of wires that represent stage heating or cooling        
        /// True is combined heating/cooling
        /// False is combined cooling/heating
        /// </summary>
        StageHeatingCoolingSignal = -1006,

        /// <summary>
        /// Indicates that the fan for the Stage output is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        StageFanSignal = -1007,

        /// <summary>
        /// Combination of wires that represent the robot tool identifier.
        /// </summary>
        RobotToolSelect1 = -1008,

        /// <summary>
        /// Combination of wires that represent the robot tool identifier.
        /// </summary>
        RobotToolSelect2 = -1009,

        /// <summary>
        /// Combination of wires that represent the robot tool identifier.
        /// </summary>
        RobotToolSelect3 = -1010,

        /// <summary>
        /// Combination of wires that represent the robot tool identifier.
        /// </summary>
        RobotToolSelect4 = -1011,

        /// <summary>
        /// Combination of wires that represent the robot tool identifier.
        /// </summary>
        RobotToolSelect5 = -1012,

        /// <summary>
        /// Combination of wires that represent robot tool heating or cooling mode.        
        /// True is Tool Heating.
        /// False is Cooling
        /// </summary>
        RobotToolHeatingCoolingSignal = -1013,

        /// <summary>
        /// Indicates that the fan for the Robot Tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        RobotToolFanSignal = -1014,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// Note that there is no cooling mode for the tool storage bay heating
        /// and cooling system.
        /// </summary>
        HeatingBaySignal = -1015,

        /// <summary>
        /// Indicates that the fan for heating tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        HeatingBayFanSignal = -1016,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// Note that there is no heating mode for the tool storage bay heating
        /// and cooling system.
        /// </summary>
        CoolingBaySignal = -1017,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        CoolingBayFanSignal = -1018,

        #endregion Original GPIO Board

        #region Privoto GPIO Board

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal1 = -1019,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal1 = -1020,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal1 = -1021,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal2 = -1022,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal2 = -1023,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal2 = -1024,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal3 = -1025,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal3 = -1026,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal3 = -1027,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal4 = -1028,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal4 = -1029,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal4 = -1030,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal5 = -1031,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal5 = -1032,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal5 = -1033,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal6 = -1034,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal6 = -1035,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal6 = -1036,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal7 = -1037,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal7 = -1038,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal7 = -1039,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal8 = -1040,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal8 = -1041,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal8 = -1042,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal9 = -1043,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal9 = -1044,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal9 = -1045,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal10 = -1046,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal10 = -1047,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal10 = -1048,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal11 = -1049,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal11 = -1050,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal11 = -1051,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal12 = -1052,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal12 = -1053,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal12 = -1054,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal13 = -1055,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal13 = -1056,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal13 = -1057,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal14 = -1058,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal14 = -1059,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal14 = -1060,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal15 = -1061,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal15 = -1062,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal15 = -1063,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal16 = -1064,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal16 = -1065,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal16 = -1066,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal17 = -1067,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal17 = -1068,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal17 = -1069,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal18 = -1070,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal18 = -1071,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal18 = -1072,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal19 = -1073,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal19 = -1074,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal19 = -1075,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal20 = -1076,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal20 = -1077,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal20 = -1078,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal21 = -1079,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal21 = -1080,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal21 = -1081,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal22 = -1082,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal22 = -1083,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal22 = -1084,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal23 = -1085,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal23 = -1086,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal23 = -1087,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        UniversalBayHeatingSignal24 = -1088,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        UniversalBayCoolingSignal24 = -1089,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        UniversalBayFanSignal24 = -1090,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal1 = -1100,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal1 = -1101,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal1 = -1102,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal2 = -1103,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal2 = -1104,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal2 = -1105,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal3 = -1106,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal3 = -1107,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal3 = -1108,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal4 = -1109,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal4 = -1110,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal4 = -1111,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal5 = -1112,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal5 = -1113,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal5 = -1114,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal6 = -1115,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal6 = -1116,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal6 = -1117,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal7 = -1118,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal7 = -1119,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal7 = -1120,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal8 = -1121,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal8 = -1122,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal8 = -1123,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal9 = -1124,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal9 = -1125,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal9 = -1126,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal10 = -1127,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal10 = -1128,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal10 = -1129,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal11 = -1130,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal11 = -1131,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal11 = -1132,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal12 = -1133,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal12 = -1134,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal12 = -1135,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal13 = -1136,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal13 = -1137,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal13 = -1138,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal14 = -1139,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal14 = -1140,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal14 = -1141,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal15 = -1142,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal15 = -1143,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal15 = -1144,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal16 = -1145,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal16 = -1146,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal16 = -1147,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal17 = -1148,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal17 = -1149,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal17 = -1150,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal18 = -1151,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal18 = -1152,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal18 = -1153,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal19 = -1154,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal19 = -1155,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal19 = -1156,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal20 = -1157,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal20 = -1158,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal20 = -1159,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal21 = -1160,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal21 = -1161,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal21 = -1162,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal22 = -1163,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal22 = -1164,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal22 = -1165,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal23 = -1166,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal23 = -1167,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal23 = -1168,

        /// <summary>
        /// Combination of wires that represent heating mode.
        /// True is heating.
        /// False is Off.
        /// </summary>
        VoltronBayHeatingSignal24 = -1169,

        /// <summary>
        /// Combination of wires that represent cooling mode.
        /// True is cooling.
        /// False is Off.
        /// </summary>
        VoltronBayCoolingSignal24 = -1170,

        /// <summary>
        /// Indicates that the fan for cooling tool is activated.
        /// True means fan is on
        /// False means fan is off
        /// </summary>
        VoltronBayFanSignal24 = -1171,

        /// <summary>
        /// Pulse-width modulation signals for 1 universal bay
        /// </summary>
        PwmSignal1 = -1172,

        /// <summary>
        /// Pulse-width modulation signals for 2 universal bay
        /// </summary>
        PwmSignal2 = -1173,

        /// <summary>
        /// Reset relay for circuit breaker 1
        /// </summary>
        CircuitBreaker1ResetRelay = -1174,

        /// <summary>
        /// Reset relay for circuit breaker 2
        /// </summary>
        CircuitBreaker2ResetRelay = -1175,

        /// <summary>
        /// Reset relay for circuit breaker 3
        /// </summary>
        CircuitBreaker3ResetRelay = -1176,

        /// <summary>
        /// Combination of wires that represent heat mode for the stage
        /// </summary>
        StageHeatingSignal = -1177,

        /// <summary>
        /// Combination of wires that represent cool mode for the stage
        /// </summary>
        StageCoolingSignal = -1178,

        /// <summary>
        /// Combination of wires that represent heat mode for media container
        /// </summary>
        MediaContainerHeatingSignal1 = -1179,

        /// <summary>
        /// Combination of wires that represent cool mode for media container
        /// </summary>
        MediaContainerCoolingSignal1 = -1180,

        /// <summary>
        /// Turns the robot arm power on and off.
        /// </summary>
        RobotToolPowerSignal = -1181,

        /// <summary>
        /// Turns the stage power on and off.
        /// </summary>
        ModularStagePowerSignal = -1182,

        /// <summary>
        /// Controls the primary dispense for the tool
        /// </summary>
        DispenserPrimary = -1183,

        /// <summary>
        /// Controls the secondary dispense for the tool
        /// </summary>
        DispenserSecondary = -1184,

        /// <summary>
        /// Controls the Schunk functionality
        /// </summary>
        EngageSchunk = -1185,

        /// <summary>
        /// Controls the Schunk functionality
        /// </summary>
        DisengageSchunk = -1186,

        /// <summary>
        /// Turns the hepa power on and off.
        /// </summary>
        HEPAPower = -1187,

        /// <summary>
        /// Turns the light controller power on and off.
        /// </summary>
        LightControllerPower = -1188,

        /// <summary>
        /// Controls the reset relay for door safety.
        /// </summary>
        DoorSafetyResetRelay = -1189,

        /// <summary>
        /// Controls the power for the relay for the tip detect vision system.
        /// </summary>
        CameraTipDetectPowerRelay = -1190,

        /// <summary>
        /// Control the power for the camera in the tip detect vision system.
        /// </summary>
        CameraTipDetectCameraPowerRelay = -1191,

        /// <summary>
        /// Controls M-Guard reset relay for bio robotic arm.
        /// </summary>
        MGuardResetRelay = -1192,

        /// <summary>
        /// Controls ethernet switch reset relay for bio robotic arm.
        /// </summary>
        EthernetSwitchResetRelay = -1193,

        /// <summary>
        /// Controls USB Hub reset relay for bio robotic arm.
        /// </summary>
        USBHubResetRelay = -1194,

        /// <summary>
        /// Controls Hercules COM reset relay for bio robotic arm.
        /// </summary>
        HerculesCOMResetRelay = -1195,

        /// <summary>
        /// Controls Safety Relay reset relay for bio robotic arm.
        /// </summary>
        SafetyRelayResetRelay = -1196,

        /// <summary>
        /// Controls Festo reset relay for bio robotic arm.
        /// </summary>
        FestoResetRelay = -1197,

        /// <summary>
        /// Controls Hercules reset relay for bio robotic arm.
        /// </summary>
        HerculesResetRelay = -1198,

        /// <summary>
        /// Controls PLC reset relay for bio robotic arm.
        /// </summary>
        PLCRelayResetRelay = -1199,

        /// <summary>
        /// Controls reset of dispenser device
        /// </summary>
        DispenserDeviceReset = -1200,

        /// <summary>
        /// Controls reset of dispenser software
        /// </summary>
        DispenserServerReset = -1201,

        /// <summary>
        /// Controls reset of the vision tip detect device.
        /// </summary>
        VisionTipDetectDeviceReset = -1202,

        /// <summary>
        /// Controls the reset of the camera on the vision tip detect device.
        /// </summary>
        VisionTipDetectCameraReset = -1203,

        /// <summary>
        /// Controls the power on the backlight on the vision tip detect device.
        /// </summary>
        VisionTipDetectBacklightPower = -1204,

        /// <summary>
        /// Controls the Light Curtain work enabling and disabling
        /// </summary>
        LightCurtainDisable = -1205,

        TipDetectorSoftReset = -1206, TipDetectorHardReset = -1207, CameraServiceHardReset = -1208, PowerCycleRelay1 = -1209, PowerCycleRelay2 = -1210, PowerCycleRelay3 = -1211, PowerCycleRelay4 = -1212, PowerCycleRelay5 = -1213, RobotControllerIndicatorLED = -1214, // reset pulses and indicator of the Epson provider (012)

        #endregion Privoto GPIO Board

        /// <summary>
        /// Represents a channel that is in a unknown state.
        /// </summary>
        Unknown = -9998,

        #region The following channels are all dead and the client is unable to connect.

        //Trying to connect to the following channels will cause the bot to crash!
        //Do not attempt!

        /// <summary>
        /// Represents a channel that has no functionality.
        /// </summary>
        DeadHardwareChannelDoNotUse = -9999,

        #endregion The following channels are all dead and the client is unable to connect.
    }
}
