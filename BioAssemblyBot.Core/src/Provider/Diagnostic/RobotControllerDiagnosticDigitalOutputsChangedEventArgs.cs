namespace BioAssemblyBot.Core.Provider.Diagnostic
{
   using System;
   using System.Collections.Generic;
   using System.Runtime.Serialization;

   using BioAssemblyBot.Core.Calibration;
   using BioAssemblyBot.Core.Calibration.Gpio;
   using RobotCalibration = BioAssemblyBot.Core.Calibration.RobotCalibration;

   /// <summary>
   /// Carries the diagnostic output states; each output's Value becomes one bit of ValuesAsULong.
   /// </summary>
   [Serializable]
   [DataContract]
   [KnownType( typeof( RobotControllerDiagnosticDigitalOutputsChangedEventArgs ) )]
   public sealed class RobotControllerDiagnosticDigitalOutputsChangedEventArgs
   {
      /// <summary>
      /// Initialises a new instance of the <see cref="RobotControllerDiagnosticDigitalOutputsChangedEventArgs"/> class.
      /// </summary>
      public RobotControllerDiagnosticDigitalOutputsChangedEventArgs()
      {
         // Starts empty so that ValuesAsULong returns 0 rather than throwing.
         this.Outputs = new List< DigitalOutput >();
      }

      /// <summary>
      /// Gets the outputs.
      /// </summary>
      [DataMember]
      public List< DigitalOutput > Outputs { get; set; }

      /// <summary>
      /// Gets the outputs values mapped to individual bits (a long)
      /// </summary>
      public ulong ValuesAsULong
      {
         get
         {
            int numberOfBits = this.Outputs.Count;
            // A ulong holds at most 64 bits; more outputs cannot be packed.
            if ( numberOfBits > 64 )
            {
               throw new Exception( string.Format( "Too many bits ({0}) to return as a long and must be optimised at ", numberOfBits ) + "Bioassembler.Js.Core" + System.Environment.NewLine + "src/Provider/Diagnostic/RobotControllerDiagnosticDigitalInputsChangedEventArgs.cs" );
            }

            ulong valuesULong = 0;
            for ( int i = 0; i < numberOfBits; i++ )
            {
               // Output i becomes bit i. Values are added rather than OR-ed, so any Value other
               // than 0 or 1 spills into the higher bits: [1,0,1] gives 5.
               valuesULong += ( ulong ) this.Outputs[ i ].Value << i;
            }

            return valuesULong;
         }
      }

      /// <summary>
      /// A digital output channel of the robot controller.
      /// </summary>
      [Serializable()]
      [DataContract]
      [KnownType(typeof( DigitalOutput))]
      [KnownType(typeof( RobotCalibration.RobotOutputDigitalEnum))]
      public sealed class DigitalOutput
      {
         /// <summary>
         /// Initialises a new instance of the <see cref="DigitalOutput"/> class.
         /// </summary>
         /// <param name="channel">The channel.</param>
         /// <param name="type">The type.</param>
         public DigitalOutput( int channel, RobotCalibration.RobotOutputDigitalEnum type )
         {
            this.Channel = channel;
            // Only the enum's name is stored, so either of the two enum types can be carried in
            // the same string member.
            this.EnumName = type.ToString();
         }

         /// <summary>
         /// Initialises a new instance of the <see cref="DigitalOutput"/> class.
         /// </summary>
         /// <param name="channel">The channel.</param>
         /// <param name="type">The type.</param>
         public DigitalOutput( int channel, OutputDigitalEnum type )
         {
            this.Channel = channel;
            this.EnumName = type.ToString();
         }

         /// <summary>
         /// Gets the channel.
         /// </summary>
         [DataMember]
         public int Channel
         {
            get;
            private set;
         }

         /// <summary>
         /// Gets or sets the value.
         /// </summary>
         [DataMember]
         public int Value { get; set; }

         /// <summary>
         /// Gets the name of the output's enum value.
         /// </summary>
         [DataMember]
         public string EnumName
         {
            get;
            private set;
         }
      }
   }
}
