namespace BioAssemblyBot.Core.PrintSurface
{
   using CALBETOR.Core.Geometry;

   /// <summary>
   /// Dish geometry; Center assumes the dish's origin is at its outer corner, not its middle.
   /// </summary>
   public class Petri
   {
      /******************************************************************/

      /// <summary>A referenced member field for the <see cref="OuterDiameter" /> property.</summary>
      private double outerDiameter;

      /// <summary>A referenced member field for the <see cref="InnerDiameter" /> property.</summary>
      private double innerDiameter;

      /// <summary>A referenced member field for the <see cref="WallHeight" /> property.</summary>
      private double wallHeight;

      /// <summary>A referenced member field for the <see cref="SurfaceHeight" /> property.</summary>
      private double surfaceHeight;

      /******************************************************************/

      /// <summary>Gets the overall diameter of the petri dish.</summary>
      /// <value>The Outer Diameter.</value>
      public double OuterDiameter
      {
         get { return this.outerDiameter; }
         set { this.outerDiameter = value; }
      }

      /// <summary>Gets the diameter of the region of the petri on which cells can sit.</summary>
      /// <value>The Inner Diameter.</value>
      public double InnerDiameter
      {
         get { return this.innerDiameter; }
         set { this.innerDiameter = value; }
      }

      /// <summary>Gets the height of the outside wall of a petri.</summary>
      /// <value>The Wall Height.</value>
      public double WallHeight
      {
         get { return this.wallHeight; }
         set { this.wallHeight = value; }
      }

      /// <summary>Gets the height of the printing surface of the petri dish.</summary>
      /// <value>The Surface Height.</value>
      public double SurfaceHeight
      {
         get
         {
            return this.@surfaceHeight;
         }
         set
         {
            this.@surfaceHeight = value;
         }
      }

      /// <summary>Gets the centre of the petri dish at the height of its surface.</summary>
      /// <value>The Center.</value>
      public Point3d Center
      {
         get
         {
            // The centre is half the outer diameter on both X and Y. The value is cast to float
            // first, so precision is lost: for 86 this gives (43, 43, SurfaceHeight).
            return new Point3d((float)OuterDiameter / 2d, (float)OuterDiameter / 2d, this.SurfaceHeight);
         }
      }

      /******************************************************************/

      public static Petri Beveled100
      {
         get
         {
            // Preset values; each get returns a new instance, so a caller changing it does not
            // affect other callers.
            return new Petri
            {
               OuterDiameter = 86d, InnerDiameter = 84d,
               WallHeight = 15d, SurfaceHeight = 1.2
            };
         }
      }
   }
}
