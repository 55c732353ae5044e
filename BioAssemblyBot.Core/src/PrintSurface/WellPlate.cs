namespace BioAssemblyBot.Core.PrintSurface
{
   using CALBETOR.Core.Geometry;

   /// <summary>
   /// Plate geometry; well positions are measured from A1 in steps of CenterToCenter.
   /// </summary>
   public class WellPlate
   {
      /******************************************************************/

      /// <summary>A referenced member field for the <see cref="OverallLength" /> property.</summary>
      private double overallLength;

      /// <summary>A referenced member field for the <see cref="OverallWidth" /> property.</summary>
      private double overallWidth;

      /// <summary>A referenced member field for the <see cref="A1Position" /> property.</summary>
      private Point3d a1Position;

      /// <summary>A referenced member field for the <see cref="CenterToCenter" /> property.</summary>
      private double centerToCenter;

      /// <summary>A referenced member field for the <see cref="CellHeight" /> property.</summary>
      private double cellHeight;

      /******************************************************************/

      /// <summary>Gets the overall physical length, aka x-axis width, of a wellplate.</summary>
      /// <value>The Overall Length.</value>
      public double OverallLength
      {
         get { return this.overallLength; }
         set { this.overallLength = value; }
      }

      /// <summary>Gets the overall physical length, aka y-axis width, of a wellplate.</summary>
      /// <value>The Overall Width.</value>
      public double OverallWidth
      {
         get { return this.overallWidth; }
         set { this.overallWidth = value; }
      }

      /// <summary>Gets the position of well A1 in the wellplate.</summary>
      /// <value>A1 Position.</value>
      public Point3d A1Position
      {
         get { return this.a1Position; }
         set { this.a1Position = value; }
      }

      /// <summary>Gets the millimetres between adjacent wells.</summary>
      /// <value>The Center To Center.</value>
      public double CenterToCenter
      {
         get { return this.centerToCenter; }
         set { this.centerToCenter = value; }
      }

      /// <summary>Gets the height of the wells - from the bottom of the well to the top rim of the well.</summary>
      /// <value>The Cell Height.</value>
      public double CellHeight
      {
         get { return this.cellHeight; }
         set { this.cellHeight = value; }
      }

      /******************************************************************/

      /// <summary>Gets the position of a Cell.</summary>
      /// <param name="columnIndex">Zero-Based x-Index of a Cell</param>
      /// <param name="rowIndex">Zero-Based y-Index of a Cell</param>
      /// <param name="invertY">Whether the y-coordinate is measured from the opposite edge of the plate.</param>
      /// <returns>The <see cref="Point3d" />.</returns>
      public Point3d PositionOfCell(int columnIndex, int rowIndex, bool invertY = false)
      {
         // The ideal grid position is A1 plus index times pitch on X and Y; Z stays at A1's
         // height.
         Point3d cellPosition = this.A1Position + new Point3d(columnIndex * this.CenterToCenter, rowIndex * this.CenterToCenter, 0d);
         
         // Fixed per-index offsets are then applied to the grid. For column 2, row 1 on the 384
         // plate: X = 12.13+9-0.14-0.06 = 20.93, Y = 8.99+4.5+0.12+0.02 = 13.63.
         cellPosition.X -= 0.07f * columnIndex;
         cellPosition.X -= 0.06f * rowIndex;
         cellPosition.Y += 0.06f * columnIndex;
         cellPosition.Y += 0.02f * rowIndex;

         if (invertY)
         {
            // Mirrors Y across the plate width: 85.48-13.63 = 71.85 for the example above. It is
            // cast through float, so precision is lost.
            cellPosition.Y = (float) (this.OverallWidth - cellPosition.Y);
         }

         return cellPosition;
      }

      /******************************************************************/

      public static WellPlate WellPlate384
      {
         get
         {
            // A new instance is built on every get, like Petri.Beveled100.
            return new WellPlate
            {
               CenterToCenter = 4.5, CellHeight = 11.5,
               OverallLength = 127.86, OverallWidth = 85.48,
               A1Position = new Point3d(12.13, 8.99, 2.9)
            };
         }
      }
   }
}
