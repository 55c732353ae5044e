/*
 * Holds a snapshot of a print job's progress as a data contract. It carries project and material
 * ids, start and snapshot times, the print state, layer and path counts, descriptive texts and a
 * float progress for the current layer. The full constructor fills every member at once, while the
 * empty one leaves the defaults for callers that set properties one by one.
 */
namespace BioAssemblyBot.Core
{
   using System;
   using System.Runtime.Serialization;

   using BioAssemblyBot.Core.Provider;

   [DataContract]
   public class PrintInfo
   {
      /// <summary>
      /// Leaves every property at its default: empty Guids, zero counts and progress, and null
      /// strings.
      /// </summary>
      public PrintInfo()
      {
      }


      public PrintInfo(Guid projectId, DateTime start, PrintStates status, string activePrint, int completedLayers, int totalLayers, int completedPaths, int totalPaths, string stepDescription, string stageDescription, string toolDescription, Guid lastMaterialId, float currentLayerProgress, string zPositionStatus)
      {
         this.ProjectId = projectId;
         // Read from the local clock when the object is built, not passed in, so it records when
         // this snapshot was made rather than when the job started.
         this.CurrentTime = DateTime.Now;
         this.StartTime = start;
         this.Status = status;
         this.ActivePrint = activePrint;
         this.CompletedLayers = completedLayers;
         this.TotalLayers = totalLayers;
         this.CompletedPaths = completedPaths;
         this.TotalPaths = totalPaths;
         this.StepDescription = stepDescription;
         this.StageDescription = stageDescription;
         this.ToolDescription = toolDescription;
         this.LastMaterialId = lastMaterialId;
         // The parameter currentLayerProgress is stored under the shorter property name
         // LayerProgress.
         this.LayerProgress = currentLayerProgress;
         this.ZPositionStatus = zPositionStatus;
      }

      [DataMember]
      public Guid ProjectId { get; set; }

      [DataMember]
      public DateTime StartTime { get; set; }

      [DataMember]
      public DateTime CurrentTime { get; set; }

      [DataMember]
      public PrintStates Status { get; set; }

      [DataMember]
      public string StepDescription { get; set; }

      [DataMember]
      public string ActivePrint { get; set; }

      [DataMember]
      public int CompletedLayers { get; set; }

      [DataMember]
      public int TotalLayers { get; set; }

      [DataMember]
      public int CompletedPaths { get; set; }

      [DataMember]
      public int TotalPaths { get; set; }

      [DataMember]
      public string StageDescription { get; set; }

      [DataMember]
      public string ToolDescription { get; set; }

      [DataMember]
      public Guid LastMaterialId { get; set; }
      /// <summary>
      /// Held as a float, unlike the double values used for positions elsewhere, and passed through
      /// without any range check.
      /// </summary>
      [DataMember]
      public float LayerProgress { get; set; }

      [DataMember]
      public string ZPositionStatus { get; set; }
   }
}
