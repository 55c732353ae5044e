/*
 * Serializable data types for a two-camera tool sensor. A snapshot holds a width and height shared
 * by one raw byte array for the X axis and one for the Y axis. The event-args class carries a
 * snapshot through a .NET event.
 */
using MathNet.Spatial.Euclidean;
using Newtonsoft.Json;
using System;
using System.Drawing.Imaging;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.ToolSensor
{
    [DataContract]
    public sealed class DualCameraToolSensorSnapshot
    {
        public DualCameraToolSensorSnapshot()
        {
        }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public byte[] XAxis { get; set; }

        [DataMember]
        public byte[] YAxis { get; set; }
    }

    [DataContract]
    public sealed class DualCameraToolSensorSnapshotEventArgs : EventArgs
    {
        public DualCameraToolSensorSnapshotEventArgs(DualCameraToolSensorSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        /// <summary>
        /// Set only by the constructor, which stores the argument as given, including null.
        /// </summary>
        [DataMember]
        public DualCameraToolSensorSnapshot Snapshot { get; private set; }
    }
}
