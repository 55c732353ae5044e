/*
 * A configurable test node whose Execute either faults on demand, or sleeps, builds a Message and
 * finishes. Constructor flags choose the fault behaviour and whether update events fire. They also
 * set whether Message reads the previous sibling's Message or the parent's SharedMessageData,
 * whether it writes that shared data, and whether it waits for a timeout event. A
 * TestClassRequirement value adds one requirement whose check passes, fails, or passes only on its
 * first call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.Test_Orchestration
{
    public class TestImplementationOrchestration : Components.Orchestration
    {
        private bool _fail;
        private readonly bool _generateUpdates;
        private readonly bool _appendMessageOrchestration;
        private readonly bool _appendToParentMessageOrchestration;
        private readonly bool _getParentSharedData;
        private readonly bool _generateTimeoutError;
        private readonly bool _failIgnoresFault;
        private bool _timeoutEventFired;
        /// <summary>
        /// _requestAttempts counts Execute calls and _requirementAttempts counts run-once checks;
        /// both start at zero and are never reset.
        /// </summary>
        private int _requestAttempts;
        private int _requirementAttempts;
        private readonly bool _taskStillRuns;
        private string _message;
        private readonly int _sleepDelay;
        public readonly string RequirementComparisonData = "This Is True";
        public TestImplementationOrchestration(bool fail, int orchestrationNumber, int sleepDelay , bool generateUpdateEvents, 
                                               TestClassRequirement requirement = TestClassRequirement.NoRequirement,
                                               bool isPausableOnFault  = false, bool retryOnResumeEnabled = false, 
                                               bool appendPreviousOrchestration = false, bool appendToParentOrchestration = false,
                                               bool getSharedParentData = false, int timeout = 0, bool generateTimeoutError = false, bool failOnce = false, OrchestratalPriorityLevel priorityLevel = OrchestratalPriorityLevel.Default)
        {
            Status = OrchestratalStatus.Ready;
            _fail = fail;
            // The number becomes Name, so 4 gives "4", which then appears in Message.
            Name = orchestrationNumber.ToString();
            _sleepDelay = sleepDelay;
            _generateUpdates = generateUpdateEvents;
            IsPausableOnFault = isPausableOnFault;
            RetryOnResumeEnabled = retryOnResumeEnabled;
            Message = string.Empty;
            _appendMessageOrchestration = appendPreviousOrchestration;
            _appendToParentMessageOrchestration = appendToParentOrchestration;
            _getParentSharedData = getSharedParentData;
            _failIgnoresFault = failOnce;
            PriorityLevel = priorityLevel;

            List<OrchestrationValidation> requirements = new List<OrchestrationValidation>();
            // NoRequirement adds nothing, so Requirements is an empty read-only list rather than
            // null.
            switch (requirement)
            {
                case TestClassRequirement.PassableRequirement:
                    requirements.Add(new OrchestrationValidation(TestClassPasses,"Passing Requirement to test requirements pass"));
                    break;
                case TestClassRequirement.FailRequirement:
                    requirements.Add(new OrchestrationValidation(TestClassFails, "Test Class Fails Requirement to test requirements fail"));
                    break;
                case TestClassRequirement.RunOnceRequirement:
                    // Only RunOnceRequirement sets _taskStillRuns, which makes Execute fault on
                    // any call after the first.
                    _taskStillRuns = true;
                    requirements.Add(new OrchestrationValidation(TestRunOnceRequirement,"Test class fails if ran twice"));
                    break;
            }

            Requirements = requirements.AsReadOnly();
            
            Timeout = timeout;
            _generateTimeoutError = generateTimeoutError;
        }

        public string Message
        {
            get => _message;
            set => _message = value;
        }

        private int GetSleepDelay()
        {
            return _sleepDelay;
        }
        public override void Execute()
        {
            _requestAttempts++;

            // This is checked first, so a repeated run faults and raises an exception without
            // touching Message or the fail flag.
            if (_taskStillRuns && _requestAttempts > 1)
            {
                Status = OrchestratalStatus.Faulted;
                FireOnExceptionThrown(new OrchestrationException(this,"Should not be reran due to requirement failing second run"));
                return;
            }

            Status = OrchestratalStatus.Executing;
            OnTimeout += SetEventTaken;
            _timeoutEventFired = false;
            StringBuilder stringBuilder = new StringBuilder();
            // With failOnce, from the second call on a failing node clears its flag for good: run
            // 1 faults and run 2 proceeds.
            if (_requestAttempts > 1 && _failIgnoresFault && _fail)
            {
                _fail = false;
            }

            if (_fail)
            {
                Status = OrchestratalStatus.Faulted;
                if (_generateUpdates)
                {
                    // This update carries the Message from an earlier run, which is empty on a
                    // first run.
                    FireOnUpdate(new TestOrchestrationEventArgs(Message));
                }
                FireOnExceptionThrown(new OrchestrationException(this,"Error within HardwareModel."));
                return;
            }

            Thread.Sleep(GetSleepDelay());
            TestImplementationOrchestration siblingOrchestration = PreviousSibling as TestImplementationOrchestration;
            TestImplementationParentOrchestration parentOrchestration = Parent as TestImplementationParentOrchestration;
            
            // With appendPreviousOrchestration set, this expects PreviousSibling to be a
            // TestImplementationOrchestration. Example: node 4 without that flag gives
            // "Orchestration #4 Executed " with a trailing space.
            stringBuilder.Append("Orchestration #" + Name + " Executed " + (_appendMessageOrchestration ? "\n Read from Previous Orchestration: " +  siblingOrchestration.Message : string.Empty));
            
            if (parentOrchestration != null && _getParentSharedData)
            {
                stringBuilder.Append("\n Read from Parent Orchestration: " +  parentOrchestration.SharedMessageData);
            }
            Message = stringBuilder.ToString();
            // This runs after Message is built, so a later child with getSharedParentData reads
            // this text; the parent node can also copy it from its previous sibling.
            if (parentOrchestration != null && _appendToParentMessageOrchestration)
            {
                parentOrchestration.SharedMessageData = Message;
            }

            if (_generateUpdates)
            {
                FireOnUpdate(new TestOrchestrationEventArgs(Message));
            }

            // This applies only when generateTimeoutError is set and Timeout is positive. The
            // thread spins until SetEventTaken, hooked to OnTimeout above, sets the flag, and the
            // node then ends Faulted instead of Finished.
            if (_generateTimeoutError && Timeout > 0)
            {
                bool loopWhenEventRaised = true;
                while (loopWhenEventRaised)
                {
                    if (_timeoutEventFired)
                    {
                        break;
                    }
                }

                if (_timeoutEventFired)
                {
                    
                    Status = OrchestratalStatus.Faulted;
                }

                return;
            }
            Status = OrchestratalStatus.Finished;
        }

        private void SetEventTaken(object sender, System.EventArgs e)
        {
            _timeoutEventFired = true;
        }

        //Added here for Tests
        #region Test Requirement Setup
        public enum TestClassRequirement
        {
            NoRequirement,
            PassableRequirement,
            FailRequirement,
            RunOnceRequirement
        }

        /// <summary>
        /// Lets a test switch failing on or off between runs.
        /// </summary>
        public void SetFail(bool fail)
        {
          _fail = fail;
        }

        /// <summary>
        /// Compares the constant field with the same literal, so this check passes; TestClassFails
        /// compares it with a different literal and fails.
        /// </summary>
        private bool TestClassPasses()
        {
            return RequirementComparisonData == "This Is True";
        }

        private bool TestClassFails()
        {
            return RequirementComparisonData == "Not Supposed To Be True";
        }

        private bool TestRunOnceRequirement()
        {
            // Pre-increment makes the first call return true (count 1) and every later call false
            // (2, 3, ...).
            return ++_requirementAttempts == 1;
        }
        #endregion
    }
}
