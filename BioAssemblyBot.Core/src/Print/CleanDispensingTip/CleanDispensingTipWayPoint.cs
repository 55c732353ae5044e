namespace BioAssemblyBot.Core.Print.CleanDispensingTip
{
   using System;

   using CALBETOR.Core.Geometry;

   /// <summary>
   /// One step of the cleaning path; the path order comes from PathSequenceNumber, not from the
   /// list position.
   /// </summary>
   public sealed class CleanDispensingTipWayPoint
   {
      /******************************************************************/

      /// <summary>A referenced member field for the <see cref="PathSequenceNumber" /> property.</summary>
      private int pathSequenceNumber;

      /// <summary>A referenced member field for the <see cref="PositionAndOrientation" /> property.</summary>
      private SixAxisPoint positionAndOrientation;

      /// <summary>A referenced member field for the <see cref="Speed" /> property.</summary>
      private CleanDispensingTipSpeed speed = CleanDispensingTipSpeed.Default;

      /// <summary>
      /// Defaults to the enum's zero value when a file omits it.
      /// </summary>
      private CleanDispensingTipAction action;

      /// <summary>A referenced member field for the <see cref="DurationSeconds" /> property.</summary>
      private double durationSeconds;

      /// <summary>A referenced member field for the <see cref="PrimaryPressure" /> property.</summary>
      private double primaryPressure;

      /// <summary>A referenced member field for the <see cref="SecondaryPressure" /> property.</summary>
      private double secondaryPressure;

      /// <summary>
      /// A count of dispenses to skip between dispenses at this point; zero by default.
      /// </summary>
      private int skipDispenseCount;

      /// <summary>A referenced member field for the <see cref="IsPlacementRandomized" /> property.</summary>
      private bool isPlacementRandomized;

      /// <summary>A referenced member field for the <see cref="RandomizationMin" /> property.</summary>
      private Point3d randomizationMin = Point3d.Zero;

      /// <summary>A referenced member field for the <see cref="RandomizationMax" /> property.</summary>
      private Point3d randomizationMax = Point3d.Zero;

      /// <summary>A referenced member field for the <see cref="CreatedAt" /> property.</summary>
      private DateTime createdAt = DateTime.Now;

      /// <summary>A referenced member field for the <see cref="ModifiedAt" /> property.</summary>
      private DateTime modifiedAt = DateTime.Now;

      /******************************************************************/

      /// <summary>Gets the way-point's position within a path.</summary>
      /// <value>The path sequence number.</value>
      public int PathSequenceNumber
      {
         get { return this.pathSequenceNumber; }
         set { this.pathSequenceNumber = value; }
      }

      /// <summary>Gets the 6-axis position and orientation of the eDF.</summary>
      /// <value>The Position And Orientation - in 6-Axis.</value>
      public SixAxisPoint PositionAndOrientation
      {
         get { return this.positionAndOrientation; }
         set { this.positionAndOrientation = value; }
      }

      /// <summary>Gets the speed used at this way-point.</summary>
      /// <value>The Speed.</value>
      public CleanDispensingTipSpeed Speed
      {
         get { return this.speed; }
         set { this.speed = value; }
      }

      /// <summary>Gets the what happens at this point in the procedure.</summary>
      /// <value>The Action.</value>
      public CleanDispensingTipAction Action
      {
         get { return this.action; }
         set { this.action = value; }
      }

      /// <summary>Gets the time to spend at this way-point.</summary>
      /// <value>The amount of time to wait at this Way Point.</value>
      public double DurationSeconds
      {
         get { return this.durationSeconds; }
         set { this.durationSeconds = value; }
      }

      /// <summary>Gets the primary pressure used at this way-point.</summary>
      /// <value>The Primary Pressure.</value>
      public double PrimaryPressure
      {
         get { return this.primaryPressure; }
         set { this.primaryPressure = value; }
      }

      /// <summary>Gets the secondary pressure used at this way-point.</summary>
      /// <value>The Secondary Pressure.</value>
      public double SecondaryPressure
      {
         get { return this.secondaryPressure; }
         set { this.secondaryPressure = value; }
      }

      /// <summary>Gets or sets the skip dispense count.</summary>
      /// <value>The skip dispense count, between dispenses.</value>
      public int SkipDispenseCount
      {
         get { return this.skipDispenseCount; }
         set { this.skipDispenseCount = value; }
      }

      /// <summary>Gets a value indicating whether is placement randomized for this particular way point.</summary>
      /// <value><c>true</c> if the placement is randomized; otherwise, <c>false</c>.</value>
      public bool IsPlacementRandomized
      {
         get { return this.isPlacementRandomized; }
         set { this.isPlacementRandomized = value; }
      }

      /// <summary>Gets the lower end of the random displacement range.</summary>
      /// <value>The Randomization Minimum.</value>
      public Point3d RandomizationMin
      {
         get { return this.randomizationMin; }
         set { this.randomizationMin = value; }
      }

      /// <summary>Gets the upper end of the random displacement range.</summary>
      /// <value>The Randomization Maximum.</value>
      public Point3d RandomizationMax
      {
         get { return this.randomizationMax; }
         set { this.randomizationMax = value; }
      }

      /// <summary>Gets the date-time this WayPoint was created.</summary>
      /// <value>The Created At.</value>
      public DateTime CreatedAt
      {
         get { return this.createdAt; }
         set { this.createdAt = value; }
      }

      /// <summary>Gets the date-time this WayPoint was modified.</summary>
      /// <value>The Modified At.</value>
      public DateTime ModifiedAt
      {
         get { return this.modifiedAt; }
         set { this.modifiedAt = value; }
      }

      /******************************************************************/

      public CleanDispensingTipWayPoint Clone()
      {
         // Copies every property; the position is rebuilt through the SixAxisPoint copy
         // constructor so the clone does not share it, and a null randomization range becomes
         // Zero.
         return new CleanDispensingTipWayPoint
         {
            PathSequenceNumber = this.PathSequenceNumber,
            PositionAndOrientation = new SixAxisPoint(this.PositionAndOrientation),
            Speed = this.Speed,
            Action = this.Action,
            DurationSeconds = this.DurationSeconds,
            PrimaryPressure = this.PrimaryPressure,
            SecondaryPressure = this.SecondaryPressure,
            SkipDispenseCount = this.SkipDispenseCount,
            IsPlacementRandomized = this.IsPlacementRandomized,
            RandomizationMin = this.RandomizationMin ?? Point3d.Zero,
            RandomizationMax = this.RandomizationMax ?? Point3d.Zero,
            CreatedAt = this.CreatedAt,
            ModifiedAt = this.ModifiedAt
         };
      }

      /******************************************************************/
   }
}
