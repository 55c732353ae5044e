/*
 * Runs the orchestration engine's own test steps. `Conductor.Process` is used where the token's
 * result is checked once `Process` returns, and an `Orchestrator` is used where runs are sent with
 * `Execute` or `ExecuteAsync`. The `Conductor` tests check the token's `Result`, its
 * `FailureReasons` and each step's `Status` for success, failure with rollback, finally blocks,
 * requirements and run-once chains. A step that never ran stays `Ready`. The `Orchestrator` tests
 * check that a second run sent while one is queued is refused. They also check that a run which
 * throws still leaves the orchestrator free and reports its completion. The fixture writes a
 * default calibration, because building an orchestration reads it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Orchestration.Test_Orchestration;
using Xunit;

namespace BioAssemblyBot.Core.Tests
{
    /// <summary>
    /// The orchestration engine's own test chains (TestFactory and the Test_Orchestration steps)
    /// run through a Conductor, as a caller runs any factory token.
    /// </summary>
    [Collection("Calibration file")]
    public class OrchestrationEngineTests : IClassFixture<OrchestrationCalibrationFile>
    {
        /// <summary>
        /// A chain of three sibling links built by the test factory.
        /// </summary>
        [Fact]
        public void SiblingChainRunsEveryLinkAndRaisesTokenComplete()
        {
            var token = TestFactory.CreateSimpleSiblingChain(3);
            // The completion event is waited on for up to 5 s rather than checked at once.
            var completed = new ManualResetEventSlim();
            token.OnTokenComplete += (s, e) => completed.Set();
            var conductor = new Conductor();
            OrchestratalToken finished = null;
            // Captures the token the conductor reports as finished, to compare it by reference.
            conductor.OnConductorFinishedOrchestration += (s, t) => finished = (OrchestratalToken)t;

            conductor.Process(token);

            Assert.Equal(OrchestratalStatus.Finished, token.Result);
            Assert.Empty(token.FailureReasons);
            Assert.Same(token, finished);
            // Every link in the flattened chain finished, not just the token.
            Assert.All(token.FlattenOrchestrations(), o => Assert.Equal(OrchestratalStatus.Finished, o.Status));
            Assert.True(completed.Wait(5000));
        }

        [Fact]
        public void FailingLinkFaultsTheTokenRunsItsRollbackAndStopsTheChain()
        {
            // Each step's first constructor argument is whether it fails: link 2 is built with
            // `true` and is the one that faults.
            var rollback = new TestImplementationRollbackOrchestration("rollback of 2", false);
            var first = new TestImplementationOrchestration(false, 1, 0, false);
            var third = new TestImplementationOrchestration(false, 3, 0, false);
            // Chain 1 → 2 → 3, with the rollback attached to link 2.
            first.Then(new TestImplementationOrchestration(true, 2, 0, false)).WhenRolledBack(rollback).Then(third);
            var token = new OrchestratalToken(first);

            new Conductor().Process(token);

            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            // Only one failure reason is recorded, the failing link's own.
            Assert.Equal("Error within HardwareModel.", token.FailureReasons.Single().Message);
            Assert.Equal(OrchestratalStatus.Finished, first.Status);
            // The rollback ran, while link 3 was never started and stays `Ready`.
            Assert.Equal(OrchestratalStatus.Finished, rollback.Status);
            Assert.Equal(OrchestratalStatus.Ready, third.Status);
        }

        [Fact]
        public void FinallyBlockRunsAfterAFailure()
        {
            var finallyStep = new TestImplementationFinallyOrchestration("finally", false);
            // The finally block is attached to a step that fails.
            var token = new OrchestratalToken(new TestImplementationOrchestration(true, 1, 0, false).WithFinallyBlock(finallyStep));

            new Conductor().Process(token);

            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            Assert.Equal(OrchestratalStatus.Finished, finallyStep.Status);
            // The finally step reports that it finished even though the step before it faulted.
            Assert.Equal("Finally Orchestration finally Finished Executing", finallyStep.Message);
        }

        [Fact]
        public void MetRequirementLetsTheStepRunAndUnmetOneRefusesIt()
        {
            var conductor = new Conductor();
            var passing = new TestImplementationOrchestration(false, 1, 0, false, TestImplementationOrchestration.TestClassRequirement.PassableRequirement);
            // An unmet requirement faults the token without running the step.
            var refused = new TestImplementationOrchestration(false, 2, 0, false, TestImplementationOrchestration.TestClassRequirement.FailRequirement);
            var passToken = new OrchestratalToken(passing);
            var refuseToken = new OrchestratalToken(refused);

            conductor.Process(passToken);
            conductor.Process(refuseToken);

            Assert.Equal(OrchestratalStatus.Finished, passToken.Result);
            Assert.Equal(OrchestratalStatus.Faulted, refuseToken.Result);
            Assert.Equal("Test Class Fails Requirement to test requirements fail", refuseToken.FailureReasons.Single().Message);
            // `Ready` shows that the refused step never executed.
            Assert.Equal(OrchestratalStatus.Ready, refused.Status);
        }

        [Fact]
        public void RunOnceChainsStopAtTheFaultedLinkAndLeaveLaterGroupsUnrun()
        {
            // A factory chain whose steps are named "11", "12", "13" and "21", where "12" faults.
            var token = TestFactory.CreateThreeChainDeepOrchestrationFaultVerification();

            new Conductor().Process(token);

            // Keyed by name, which needs the step names to be unique.
            var steps = token.FlattenOrchestrations().ToDictionary(o => o.Name);
            Assert.Equal(OrchestratalStatus.Faulted, token.Result);
            // Trace: "11" finished, "12" faulted, so "13" in the same chain and "21" in the next
            // group never start.
            Assert.Equal(OrchestratalStatus.Finished, steps["11"].Status);
            Assert.Equal(OrchestratalStatus.Faulted, steps["12"].Status);
            Assert.Equal(OrchestratalStatus.Ready, steps["13"].Status);
            Assert.Equal(OrchestratalStatus.Ready, steps["21"].Status);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ARunSentWhileAnotherIsQueuedIsRefused(bool behindResume)
        {
            // The `Orchestrator` queues runs; the run that queues later work is sent from its
            // completion handler.
            var orchestrator = new Orchestrator();
            var next = new TestImplementationOrchestration(false, 2, 0, false);
            Task<IOrchestration> queued = null, refused = null;
            // The completion handler runs on the processor, so the run it queues has not started yet.
            orchestrator.OnCompleted += (s, e) =>
            {
                // The handler also fires for later runs, so it queues only once.
                if (queued != null) return;
                // With `behindResume`, the queued run is a resume of the paused run; otherwise it
                // is a new run whose step fails.
                queued = behindResume ? orchestrator.ResumeAsync() : orchestrator.ExecuteAsync(new TestImplementationOrchestration(true, 3, 0, false));
                // A second send while a run is still queued; this one should be refused.
                refused = orchestrator.ExecuteAsync(next);
            };

            // Behind a resume, the first run pauses on a step that fails once.
            Assert.True(orchestrator.ExecuteAsync(new TestImplementationOrchestration(behindResume, 1, 0, false, isPausableOnFault: true, retryOnResumeEnabled: true, failOnce: true)).Wait(5000));

            // The queued run still completes.
            Assert.True(queued.Wait(5000));
            // The refused run's task faults with `InvalidOperationException`.
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => refused.Wait(5000)).InnerException);
            // The refused step never ran.
            Assert.Equal(OrchestratalStatus.Ready, next.Status);

            // Sent again once the queue is free, the refused run runs and the orchestrator is free after it.
            Assert.True(orchestrator.ExecuteAsync(next).Wait(5000));
            Assert.Equal(OrchestratalStatus.Finished, next.Status);
            // Once the last run ends, the orchestrator reports that it is not executing.
            Assert.False(orchestrator.IsExecutingOrchestration);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ARunThatThrowsLeavesTheOrchestratorFreeForTheNextRun(bool queued)
        {
            var orchestrator = new Orchestrator();
            // An auto-retry step without a timeout is refused part-way through the run.
            var noTimeout = new TestImplementationHeatingOrchestration("no timeout", 0, 30);
            // Queued: the faulted task is observed through `ContinueWith`, so only the wait
            // matters. Otherwise `Execute` throws on the caller's thread.
            if (queued) orchestrator.ExecuteAsync(noTimeout).ContinueWith(t => { }).Wait(5000);
            else Assert.Throws<InvalidOperationException>(() => orchestrator.Execute(noTimeout));

            // Either way the orchestrator is free again after the throw.
            Assert.False(orchestrator.IsExecutingOrchestration);
            var next = new TestImplementationOrchestration(false, 2, 0, false);
            orchestrator.Execute(next);
            Assert.Equal(OrchestratalStatus.Finished, next.Status);
        }

        [Fact]
        public void AQueuedRunThatThrowsFaultsTheCallerAndReportsItsCompletion()
        {
            var orchestrator = new Orchestrator();
            OrchestrationEventArgs completed = null;
            orchestrator.OnCompleted += (s, e) => completed = e;

            // The same step refused for having auto-retry without a timeout, sent through the
            // queue.
            var run = orchestrator.ExecuteAsync(new TestImplementationHeatingOrchestration("no timeout", 0, 30));

            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => run.Wait(5000)).InnerException);
            // The completion event still fires, with `Faulted` status and the refusal as the last
            // exception.
            Assert.Equal(OrchestratalStatus.Faulted, completed.Status);
            Assert.Equal("Retry on fault is enabled however no timeout has been set", completed.Exceptions.Last().Message);
        }
    }

    /// <summary>
    /// Every orchestration reads the calibration when it is built: the calibration file is looked
    /// for beside the core assembly, so one with the default values is written there when missing.
    /// </summary>
    public sealed class OrchestrationCalibrationFile
    {
        /// <summary>
        /// Writes a default-constructed calibration beside the core assembly when neither
        /// `calibration_.xml` nor `calibration.xml` exists. An existing file is left untouched.
        /// </summary>
        public OrchestrationCalibrationFile()
        {
            var folder = Path.GetDirectoryName(typeof(CalibrationValues).Assembly.Location);
            var path = Path.Combine(folder, "calibration_.xml");
            if (File.Exists(path) || File.Exists(Path.Combine(folder, "calibration.xml")))
            {
                return;
            }
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(typeof(CalibrationValues)).Serialize(writer, new CalibrationValues());
            }
        }
    }
}
