/*
 * Event data for a digital channel change: the channel number and its new on/off state, both
 * public writable fields.
 */
namespace BioAssemblyBot.Core.Provider
{
   using System;

   public class DigitalValueChangedEventArgs : EventArgs
   {
      public bool State;
      public int Channel;

      public DigitalValueChangedEventArgs()
      {
      }

      public DigitalValueChangedEventArgs( int channel, bool state )
      {
         this.Channel = channel;
         this.State = state;
      }
   }
}
