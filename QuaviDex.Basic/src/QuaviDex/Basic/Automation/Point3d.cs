using System.Linq;
using System.Runtime.Serialization;

namespace QuaviDex.Basic.Automation
{
	/// <summary>
	/// Very basic representation of a 3-tuple containing data for a 3D point. This class exists to
	/// be sent as a return value from <see cref="AutomationHost.GetPosition"/>
	/// </summary>
    [DataContract]
	public sealed class Point3d
	{
		/// <summary>
		/// A parameterless constructor leaves the point at the origin.
		/// </summary>
		public Point3d()
		{
			X = 0.0;
			Y = 0.0;
			Z = 0.0;
		}

		public Point3d(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

        [DataMember]
        public double X { get; set; }
        [DataMember]
        public double Y { get; set; }
        [DataMember]
        public double Z { get; set; }
	}
}
