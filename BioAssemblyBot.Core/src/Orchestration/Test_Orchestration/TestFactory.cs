/*
 * Builds ready-made trees of test orchestration nodes and returns each wrapped in an
 * OrchestratalToken. Each node is a TestImplementationOrchestration; its number becomes its Name,
 * and its fail flag decides whether Execute faults. Nodes are linked with Then into chains and
 * given rollback nodes with WhenRolledBack. Groups are formed by wrapping chains in
 * Components.Orchestration nodes joined through NextSibling. Parameters such as failOn pick which
 * numbered node faults, so one call sets up a whole failure scenario; all methods are static and
 * the class keeps no state.
 */
using System;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Properties;

namespace BioAssemblyBot.Core.Orchestration.Test_Orchestration
{
    public class TestFactory
    {
        public TestFactory() { }
        /// <summary>
        /// Builds a single node numbered 1 with no requirement. If fail is set, Execute faults and
        /// raises an exception event. Otherwise the node sleeps sleepDelay milliseconds before
        /// finishing, and generateUpdateEvents makes it fire update events.
        /// </summary>
        public static OrchestratalToken CreateSimpleOrchestration(bool fail = false,int sleepDelay = 0,bool generateUpdateEvents = false)
        {
            //Execution Level 1, the initial test that will check if the pipes fail and test an error happening, having no outstanding requirements.
            var beginner = new TestImplementationOrchestration(fail,1,sleepDelay,generateUpdateEvents);
            return new OrchestratalToken(beginner);
        }
        /// <summary>
        /// Builds numberCreated nodes, numbered 1 to numberCreated, and returns a token on the
        /// first. failOn is 1-based: with numberCreated 3 and failOn 2, only node 2 gets fail true.
        /// A failOn below 1 or above numberCreated, including the default 0, leaves every node
        /// passing.
        /// </summary>
        public static OrchestratalToken CreateSimpleSiblingChain(int numberCreated = 2,int failOn = 0,int sleepDelay = 0, bool generateUpdateEvents = false)
        {
            // Fewer than two nodes is refused with InvalidOperationException, so there is always a
            // head and at least one link.
            if (numberCreated < 2)
            {
                throw new InvalidOperationException(Strings.TestFactory_CreateSimpleChain_Number_Created_Invalid);
            }

            IOrchestration[] returnedNextSiblings = new IOrchestration[numberCreated];
            for (int i = 0; i < numberCreated; i++)
            {
                bool fail = i + 1 == failOn;
                if (i == 0)
                {
                    returnedNextSiblings[i] = new TestImplementationOrchestration(fail,i+1,sleepDelay, generateUpdateEvents);
                }
                else
                {
                    // Each new node is appended through the previous array entry. Whatever Then
                    // returns is stored, so the next iteration appends to it; only index 0 goes
                    // into the token.
                    returnedNextSiblings[i] = returnedNextSiblings[i-1].Then(new TestImplementationOrchestration(fail,i+1,sleepDelay,generateUpdateEvents));
                }
            }

            return new OrchestratalToken(returnedNextSiblings[0]);
        }
        /// <summary>
        /// Builds a-&gt;b-&gt;c and a second chain 7-&gt;8, whose wrapper is the next sibling of
        /// a's wrapper, all inside one outer wrapper. failOn picks node 3, 4, 5, 7 or 8 to fault;
        /// any other value, such as 0 or 6, faults none. Every node sleeps 100 ms, fires updates to
        /// handler and has its own rollback node.
        /// </summary>
        public static OrchestratalToken CreateComplexPattern(EventHandler<EventArgs> handler = null, int failOn = 0, bool failOnce = false)
        {
            bool fail = failOn == 3;
            //a
            TestImplementationOrchestration a = new TestImplementationOrchestration(fail,3,100,true)
                .HandlesUpdateMessagesWith(handler)
                .WhenRolledBack(new TestImplementationRollbackOrchestration("Roll Back for A1", false)) as TestImplementationOrchestration;

            //a->b
            fail = failOn == 4;
            // Node 4 is built pausable on fault, with retry on resume enabled, and receives
            // failOnce. With failOn 4 and failOnce true, its second Execute clears the fault and
            // finishes. Its rollback node is the only one built to fire updates. The as cast
            // yields null if the chain's result is not a TestImplementationOrchestration.
            TestImplementationOrchestration b = a.Then(new TestImplementationOrchestration(fail,4,100,true,TestImplementationOrchestration.TestClassRequirement.NoRequirement,true,true,false,false,false,0,false,failOnce))
                .HandlesUpdateMessagesWith(handler)
                .WhenRolledBack(new TestImplementationRollbackOrchestration("Roll Back B1",true).HandlesUpdateMessagesWith(handler))
                as TestImplementationOrchestration;
            //a->b->c
            fail = failOn == 5;
            _ = b.Then(new TestImplementationOrchestration(fail,5,100,true))
                .HandlesUpdateMessagesWith(handler)
                .WhenRolledBack(new TestImplementationRollbackOrchestration("Roll Back c1", false));

            //abcFail = a(aSib(b->c))
            fail = failOn == 7;
            TestImplementationOrchestration abcFailSib = new TestImplementationOrchestration(fail,7,100,true)
                .HandlesUpdateMessagesWith(handler)
                .WhenRolledBack(new TestImplementationRollbackOrchestration("Roll Back aSib1", false)) as TestImplementationOrchestration;

            //abcFail = a(aSib(b->c))
            fail = failOn == 8;
            _ = abcFailSib.Then(new TestImplementationOrchestration(fail,8,100,true))
                .HandlesUpdateMessagesWith(handler)
                .WhenRolledBack(new TestImplementationRollbackOrchestration("Roll Back bSib1", false));

            // token is a wrapper around a whose NextSibling wraps the 7->8 chain; it is wrapped
            // once more before going into the returned token.
            var token = new Components.Orchestration(a)
                        {
                            NextSibling = new Components.Orchestration(abcFailSib)
                        };
            return new OrchestratalToken(new Components.Orchestration(token));
        }
        /// <summary>
        /// Builds one passing node that is pausable on fault but runs at Background priority, with
        /// a rollback node attached; it sleeps 100 ms and fires no updates.
        /// </summary>
        public static OrchestratalToken CreateBadBackgroundPausableOrchestration()
        {
            var bad = new TestImplementationOrchestration(false,1,100,false,TestImplementationOrchestration.TestClassRequirement.NoRequirement, true, false, false, false, false, 0, false, false, OrchestratalPriorityLevel.Background)
                .WhenRolledBack(new TestImplementationRollbackOrchestration("Roll Back for A1", false)) as TestImplementationOrchestration;
            return new OrchestratalToken(bad);
        }
    
        public static OrchestratalToken CreateThreeChainDeepOrchestrationRunOnce()
        {
            // Every node here uses RunOnceRequirement, so each faults if its Execute is called
            // twice, and its requirement check is true only on the first call.
            var node1 = new TestImplementationOrchestration(false,1,0,false,TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement);
                node1.Then(new TestImplementationOrchestration(false, 2, 0, false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement))
                .Then(new TestImplementationOrchestration(false,3,0,false,TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement));

            var orchestratalNode1 = new Components.Orchestration(node1) {Name = "SampleOrchestratalNode1"};

            var node11 = new TestImplementationOrchestration(false, 11, 0, false,
                    TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement);
            node11.Then(new TestImplementationOrchestration(false, 12, 0,false,TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement))
            .Then(new TestImplementationOrchestration(false, 13, 0,false,TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement));

            var orchestratalNode11 = new Components.Orchestration(node11) {Name = "SampleOrchestratalNode11"};

            var node21 = new TestImplementationOrchestration(false, 21, 0,false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement);
            node21.Then(new TestImplementationOrchestration(false, 22, 0,false,TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement))
            .Then(new TestImplementationOrchestration(false,23,0,false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement));

            var orchestratalNode21 = new Components.Orchestration(node21) {Name = "SampleOrchestratalNode21"};

            // The three named wrappers are joined 1 -> 11 -> 21 as siblings, and only the first is
            // handed to the outer wrapper.
            orchestratalNode1.NextSibling = orchestratalNode11;

            orchestratalNode11.NextSibling = orchestratalNode21;

            return new OrchestratalToken( new Components.Orchestration(orchestratalNode1) {Name = "SampleOrchestrationTestRunOnce"});
        }

        /// <summary>
        /// Same layout and names as CreateThreeChainDeepOrchestrationRunOnce, outer name included,
        /// except that node 12 is built to fail and a rollback node is attached in the 11 group.
        /// This lets a fault be checked in the middle group while groups 1 and 21 pass.
        /// </summary>
        public static OrchestratalToken CreateThreeChainDeepOrchestrationFaultVerification()
        {
            var rollBack = new TestImplementationRollbackOrchestration("RollBack", false);
            var node1 = new TestImplementationOrchestration(false, 1, 0, false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement);
            node1.Then(new TestImplementationOrchestration(false, 2, 0,false,TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement))
            .Then(new TestImplementationOrchestration(false, 3, 0,false,TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement));

            var orchestratalNode1 = new Components.Orchestration(node1) {Name = "SampleOrchestratalNode1"};

            var node11 = new TestImplementationOrchestration(false, 11, 0,false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement);
            // WhenRolledBack is applied to what node11.Then returns, and node 13 is appended to
            // that result.
            node11.Then(new TestImplementationOrchestration(true, 12, 0,false,TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement)).WhenRolledBack(rollBack)
                .Then(new TestImplementationOrchestration(false, 13, 0, false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement));

            var orchestratalNode11 = new Components.Orchestration(node11) {Name = "SampleOrchestratalNode11"};
            
            var node21 = new TestImplementationOrchestration(false, 21, 0,false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement);
            node21.Then(new TestImplementationOrchestration(false, 22, 0,false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement))
            .Then(new TestImplementationOrchestration(false, 23, 0,false, TestImplementationOrchestration.TestClassRequirement.RunOnceRequirement));

            var orchestratalNode21 = new Components.Orchestration(node21) {Name = "SampleOrchestratalNode21"};

            orchestratalNode1.NextSibling = orchestratalNode11;

            orchestratalNode11.NextSibling = orchestratalNode21;
            return new OrchestratalToken(new Components.Orchestration(orchestratalNode1) {Name = "SampleOrchestrationTestRunOnce"});
        }
    }
}
