/*
 * Copies calibration_Default.xml over calibration_.xml beside the core assembly and commits it
 * unchanged through a writable lock. The test builds fakes of the project, project provider, print
 * provider and physical provider with InterfaceFake and runs the set-speed job twice through a
 * Conductor. After each run it checks the token status, the material's speed and how many times
 * SaveMaterials was called. The collection attribute groups it with other classes that rewrite the
 * same calibration file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Tests.Tools;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The set-project-material-property job as the factory builds it (CreateSetProjectMaterialSpeedOrchestration),
    /// through a Conductor on the shipped calibration; the project and print come from the host (fakes here).
    /// </summary>
    [Collection("Calibration file")]
    public class MaterialPropertyJobTests
    {
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);

        public MaterialPropertyJobTests()
        {
            File.WriteAllText(Path.Combine(BinFolder, "calibration_.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calibration_Default.xml")));
            var writable = CalibrationValues.GetWritableLock();
            try { CalibrationValues.CommitWritableLock(writable); }
            finally { CalibrationValues.ReleaseWritableLock(); }
        }

        [Fact]
        public void SpeedWithinTheCalibratedLimitsIsSetAndSavedOneBelowIsRefused()
        {
            // Starts at 10, so both the change to 20 and its survival after the refused run are
            // visible.
            var material = new MaterialProperty { Speed = 10 };
            material.Material.Id = Guid.NewGuid();
            var saves = 0;
            var project = new InterfaceFake<IProject>().Set("Id", Guid.NewGuid()).Set("MaterialProperties", new List<MaterialProperty> { material });
            // Counts saves; the refused run must not add one.
            project.On["SaveMaterials"] = a => { saves++; return null; };
            var projects = new InterfaceFake<IProjectProvider>().Set("Projects", new List<IProject> { project.Object });
            var printer = new InterfaceFake<IPrintProvider>().Set("PrintInfo", new PrintInfo()).Set("MaterialLoadOut", new List<MaterialLoad>());
            var physical = new InterfaceFake<IPhysicalProvider>().Object;

            // Each run builds a fresh token for the same project and material and processes it in
            // a new Conductor before returning it with its status and failure reasons.
            OrchestratalToken Run(double speed)
            {
                var token = OrchestrationFactory.CreateSetProjectMaterialSpeedOrchestration(physical, printer.Object, projects.Object, project.Object.Id, material.Material.Id, speed);
                new Conductor().Process(token);
                return token;
            }

            var set = Run(20);
            // Speed 20 lies within the calibrated limits, so the job finishes, writes the speed
            // and saves once.
            Assert.Equal(OrchestratalStatus.Finished, set.Result);
            Assert.Equal(20, material.Speed);
            Assert.Equal(1, saves);

            // 0.05 is below the calibrated MinimumSpeed, so the job faults and names that limit,
            // while the speed stays 20 and nothing is saved.
            var refused = Run(0.05);
            Assert.Equal(OrchestratalStatus.Faulted, refused.Result);
            Assert.Contains("MinimumSpeed", refused.FailureReasonsString);
            Assert.Equal(20, material.Speed);
            Assert.Equal(1, saves);
        }
    }
}
