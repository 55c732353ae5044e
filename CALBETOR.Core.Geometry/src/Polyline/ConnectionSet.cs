/*
 * Holds candidate joins between polyline ends and reduces them to a short set in which no two
 * chosen joins share an endpoint. Connections are compared by their squared 2D length, and each
 * one's Used flag is the shared state that the reduction uses to rule out joins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBETOR.Core.Geometry.Polyline
{
	public sealed class ConnectionSet : IEnumerable<Connection>
	{
		public List<Connection> Connections = new List<Connection>();

		public void Add(Connection connection)
		{
			// A join whose two ends coincide in XY has nothing to bridge, so it is never stored.
			if (connection.Points.DistanceSquared2D <= 0) return;
			Connections.Add(connection);
		}

		public void SortByDistance()
		{
			Connections.Sort((a, b) => a.Points.DistanceSquared2D.CompareTo(b.Points.DistanceSquared2D));
		}

		/// <summary>
		/// The set is sorted in place, so afterwards this set's own order is shortest first as
		/// well.
		/// </summary>
		public ConnectionSet GetMinimumConnectionSet()
		{
			var minConnections = new ConnectionSet();
			SortByDistance();
			while (Connections.Any(sort => sort.Used == false))
			{
				// This is the shortest join still allowed. Marking every unused join that touches
				// either of its points also marks this one, since it shares its own points, so the
				// loop always ends.
				var linePair = Connections.First(sort => sort.Used == false);
				if (linePair == null) continue;
				foreach (var foundPair in Connections.Where(sort => 
					sort.Used == false && 
					(
						sort.Points.A.Point == linePair.Points.A.Point ||
						sort.Points.A.Point == linePair.Points.B.Point ||
						sort.Points.B.Point == linePair.Points.A.Point ||
						sort.Points.B.Point == linePair.Points.B.Point)))
				{
					foundPair.Used = true;
				}
				minConnections.Add(linePair);
			}

			// Used is cleared only on the chosen joins, so they can be reused; joins that were
			// ruled out keep the flag set.
			foreach (var connection in minConnections)
				connection.Used = false;
			return minConnections;
		}

		public void Remove(Connection connection)
		{
			Connections.Remove(connection);
		}

		#region IEnumerable Implementation

		public IEnumerator<Connection> GetEnumerator()
		{
			return Connections.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return Connections.GetEnumerator();
		}

		#endregion
	}
}
