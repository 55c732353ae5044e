/*
 * Event data: a raw 16-bit reading and a distance.
 */
namespace BioAssemblyBot.Core.Provider
{
   using System;

   public class DisplacementEventArgs : EventArgs
   {
      public ushort Value;
      public double Distance;


      public DisplacementEventArgs()
      {
         this.Value = 0;
         // NaN rather than zero, so a default instance can't be mistaken for a real zero distance.
         this.Distance = double.NaN;
      }


      public DisplacementEventArgs( ushort value, double distance )
      {
         this.Value = value;
         this.Distance = distance;
      }
   }
}
