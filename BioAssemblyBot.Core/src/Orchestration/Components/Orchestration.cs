using BioAssemblyBot.Core.Orchestration.Interfaces;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Timers;
using System.Xml.Serialization;
using BioAssemblyBot.Core.Calibration;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    /// <summary>
    /// A node in a chain of steps: a single Child, a line of siblings linked both ways, and
    /// optional Rollback and Finally chains, all of whose members point back to this node as
    /// Parent.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(Orchestration))]
    public class Orchestration : IOrchestration
    {
        public enum OrchestrationType
        {
            Standard,
            Rollback,
            Finalize
        }

        #region Fields
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Timer _timer;
        private bool _retryOnFault;

        protected EventHandler OnTimeout;
        protected BioAssemblyBot.Core.Calibration.CalibrationValues ReadOnlyCalibration;

        private OrchestratalStatus _status;
        
        private bool _isPausableOnFault;
        private OrchestratalPriorityLevel _priorityLevel;

        private IOrchestration _rollback;
        private IOrchestration _finally;
        private IOrchestration _nextSibling;
        private IOrchestration _child;
        private IOrchestration _parent;
        #endregion

        #region Constructors
        /// <summary>
        /// Every other constructor runs this one first, so the timer exists and is wired before any
        /// named settings are applied.
        /// </summary>
        public Orchestration()
        {
            Requirements = new List<OrchestrationValidation>().AsReadOnly();
            ID = Guid.NewGuid();
            Child = null;
            Name = ("Orchestration");
            IsConditionalOperator = false;
            _timer = new Timer();
            // Timeout is in seconds and the timer takes milliseconds: the default of 10 gives an
            // interval of 10000.
            Timeout = 10;
            _timer.Interval = Timeout * 1000;
            _timer.Elapsed += TimerOnElapsed;
            ValidUserResponses = null;
            PriorityLevel = OrchestratalPriorityLevel.Default;
            ReadOnlyCalibration = CalibrationValues.GetReadOnly();
            IterationID = Guid.Empty;
            Type = OrchestrationType.Standard;
            InceptionChecksEnabled = true;

            // Status is set last because its setter starts or stops the timer, which has to exist
            // by then.
            Status = OrchestratalStatus.Ready;
        }

        public Orchestration(IOrchestration child) : this()
        {
            // Child is set before InitializeOrchestration runs, so Parent stays null on this node
            // and the check on decisions there does not reject it.
            Child = child ?? throw new ArgumentNullException("child");
            child.Parent = this;
        }

        /// <summary>
        /// Main constructor that other constructors hook into.
        /// </summary>
        /// <param name="name">Name of the Orchestratal operation.</param>
        /// <param name="timeout">The time in seconds before this Orchestratal operation should be cancelled.</param>
        public Orchestration(string name, int timeout = 10, bool retryOnFault = false, OrchestrationDecision[] decisions = null,
            OrchestratalPriorityLevel priorityLevel = OrchestratalPriorityLevel.Default, bool isTimer = false) : this()
        {

            InitializeOrchestration(name, timeout, retryOnFault, decisions, priorityLevel, isTimer);

        }

        /// <param name="completeHysteresis">Passed (10) by the factory's wrapped sequences; neither the callers nor the
        /// engine show its effect, so it is accepted and has none.</param>
        public Orchestration(string name, IOrchestration child, int timeout = 10, bool retryOnFault = false, OrchestrationDecision[] decisions = null,
            OrchestratalPriorityLevel priorityLevel = OrchestratalPriorityLevel.Default, bool isTimer = false, int completeHysteresis = 0) : this(child)
        {

            InitializeOrchestration(name, timeout, retryOnFault, decisions, priorityLevel, isTimer);
        }

        private void InitializeOrchestration(string name, int timeout, bool retryOnFault, OrchestrationDecision[] decisions,
            OrchestratalPriorityLevel priorityLevel, bool isTimer)
        {
            Name = name;
            Timeout = timeout;
            PriorityLevel = priorityLevel;

            // The interval has to be recomputed here, because the constructor already set it from
            // the default timeout. A timeout of 30 gives 30000.
            if (Timeout > 0)
            {
                _timer.Interval = Timeout * 1000;
            }
            _retryOnFault = retryOnFault;

            // Only a node with no Parent yet may hold decisions. Parent is normally set afterwards
            // through Child, Rollback, Finally or NextSibling, so this check applies only to a
            // Parent that is already set.
            if (decisions != null && Parent != null)
            {
                throw new InvalidOperationException("Validation: Orchestration can't be a child and hold Decisions");
            }

            ValidUserResponses = decisions;

            // The isTimer argument is stored as IsConditionalOperator, and Validate reads it to
            // leave out fail reasons and log lines.
            IsConditionalOperator = isTimer;
        }
        #endregion

        #region TimerOnElapsed()
        /// <summary>
        /// Event that is fired when the Orchestratal operation times out.
        /// </summary>
        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // This runs on a timer thread. Timedout is never reset to false in this class.
            Timedout = true;
            OnTimeout?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Events
        [DataMember, XmlAttribute]
        public Guid ID { get; set; }

        public Guid IterationID { get; set; }

        public event EventHandler<EventArgs> OnUpdate;
        public event EventHandler<OrchestrationException> OnExceptionThrown;

        protected void FireOnUpdate(EventArgs e)
        {
            if (OnUpdate == null)
            {
                return;
            }

            // Each handler is called in turn through DynamicInvoke. An exception in one handler
            // stops the ones after it and comes back wrapped in TargetInvocationException.
            Delegate[] delegates = OnUpdate.GetInvocationList();

            foreach (Delegate del in delegates)
            {
                del.DynamicInvoke(this, e);
            }
        }

        // Hidden string (obfuscator table): gives back its key.
        protected static string Localize(int key)
        {
            return o.aff(key);
        }

        protected void FireOnExceptionThrown(OrchestrationException e)
        {
            if (OnExceptionThrown == null)
            {
                return;
            }

            Delegate[] delegates = OnExceptionThrown.GetInvocationList();

            foreach (Delegate del in delegates)
            {
                del.DynamicInvoke(this, e);
            }
        }
        #endregion

        #region Properties

        #region Status
        [DataMember, XmlAttribute]
        public OrchestratalStatus Status
        {
            get => _status;

            set
            {
                // Only a real change of status touches the timer. Entering Executing starts it,
                // and leaving Executing stops it.
                if (_status == value)
                {
                    return;
                }

                OrchestratalStatus tempStatus = _status;
                _status = value;

                if (_status == OrchestratalStatus.Executing && _timer != null && Timeout > 0)
                {
                    _timer.Start();
                }
                else if (tempStatus == OrchestratalStatus.Executing && _timer != null && _timer.Interval > 0)
                {
                    _timer.Stop();
                }
            }
        }
        #endregion

        #region CanBePaused
        public bool IsPausableOnFault
        {
            get => _isPausableOnFault;
            protected set
            {
                // The pausable flag and Background priority cannot both be set; PriorityLevel
                // enforces the same rule from its side, so whichever is set second throws.
                if (value && PriorityLevel == OrchestratalPriorityLevel.Background)
                {
                    throw new InvalidOperationException("This Orchestratal operation cannot be Pausable if it is a BackGround level Orchestratal operation.");
                }

                _isPausableOnFault = value;
            }
        }
        #endregion

        #region IsConditionalOperator
        public bool IsConditionalOperator { get; private set; }
        #endregion

        #region PriorityLevel
        public OrchestratalPriorityLevel PriorityLevel
        {
            get => _priorityLevel;
            protected set
            {
                if (value == OrchestratalPriorityLevel.Background && IsPausableOnFault)
                {
                    throw new InvalidOperationException("This Orchestratal operation cannot be a BackGround Priority level Orchestratal operation if it is pausable.");
                }

                _priorityLevel = value;
            }
        }
        #endregion

        #region DependantPrinterFunctions
        public ReadOnlyCollection<OrchestrationValidation> Requirements { get; protected set; }
        #endregion

        #region RetryOnFault
        public bool RetryOnResumeEnabled { get; protected set; }
        #endregion

        #region Execute()
        public virtual void Execute()
        {
            if (Child == null)
            {
                // Execute is only valid with a Child. Here it only marks the node Finished and
                // does not run the child.
                throw new NullReferenceException("Orchestratal has No Child to Process");
            }

            Status = OrchestratalStatus.Finished;
        }
        #endregion

        #region Children
        public IOrchestration Rollback
        {
            get => _rollback;
            set
            {
                // Only Standard nodes can hold Rollback or Finally chains, so these chains never
                // nest.
                if (Type != OrchestrationType.Standard)
                {
                    throw new InvalidOperationException("Cannot add a Rollback to a Rollback or Finalize orchestration.");
                }

                // This checks the whole sibling chain and marks each member with the requested
                // type, so a failed check can leave some siblings already retyped.
                if (!PerformInceptionChecks(value, OrchestrationType.Rollback))
                {
                    throw new InvalidOperationException("Orchestratal did not pass inception chaining checks.");
                }

                _rollback = value;
                _rollback.Parent = this;
            }
        }

        public IOrchestration Finally
        {
            get => _finally;
            set
            {
                if (Type != OrchestrationType.Standard)
                {
                    throw new InvalidOperationException("Cannot add a Finally to a Rollback or Finalize orchestration.");
                }

                if (!PerformInceptionChecks(value, OrchestrationType.Finalize))
                {
                    throw new InvalidOperationException("Orchestratal did not pass inception chaining checks.");
                }
                _finally = value;
                _finally.Parent = this;
            }
        }


        public IOrchestration NextSibling
        {
            get => _nextSibling;
            set
            {
                // A Finally chain must stay a single node, as the inception checks require.
                if (Type == OrchestrationType.Finalize)
                {
                    throw new InvalidOperationException("Cannot add a Sibling to a Finally orchestration.");
                }

                _nextSibling = value;
                // Setting the value also sets its back link, and a null value throws here.
                _nextSibling.PreviousSibling = this;

                // A sibling joining a Rollback chain becomes a Rollback itself, and it shares its
                // Parent with this node.
                if (Type == OrchestrationType.Rollback)
                {
                    _nextSibling.Type = OrchestrationType.Rollback;
                }
                _nextSibling.Parent = Parent;
            }
        }

        public IOrchestration PreviousSibling { get; set; }

        public IOrchestration Child
        {
            get => _child;
            private set
            {
                if (Type != OrchestrationType.Standard)
                {
                    throw new InvalidOperationException("Cannot add a Child to a Rollback or Finalize orchestration.");
                }
                _child = value;
            }
        }

        public IOrchestration Parent
        {
            get => _parent;
            set
            {
                _parent = value;

                // The new Parent is passed along every following sibling, one after another.
                if (NextSibling != null)
                {
                    NextSibling.Parent = Parent;
                }
            }
        }
        #endregion

        #region Name
        [DataMember, XmlAttribute]
        public string Name { get; set; }

        #endregion

        #region Timeout
        public int Timeout { get; protected set; }

        [DataMember, XmlAttribute]
        public bool Timedout { get; private set; }

        public bool AutoRetryOnFault { get; protected set; }

        public OrchestrationType Type { get; set; }

        public bool InceptionChecksEnabled { get; set; }
        #endregion

        #region MyRegion
        public OrchestrationDecision[] ValidUserResponses { get; private set; }

        public bool RetryOnFault
        {
            set => _retryOnFault = value;
            get => _retryOnFault;
        }
        #endregion
        #endregion

        #region Validate()

        public virtual bool Validate(out List<String> failReasons)
        {
            failReasons = new List<String>();

            if (Requirements == null || !Requirements.Any())
            {
                return true;
            }

            bool wasSuccessful = true;

            try
            {
                // A validation that returns false counts as a failure: each ValidationMethod
                // reports whether its requirement is met.
                foreach (OrchestrationValidation validation in Requirements.Where(v => !v.ValidationMethod()))
                {
                    wasSuccessful = false;

                    // For conditional nodes, a failure still returns false, but it is neither
                    // logged nor reported.
                    if (!IsConditionalOperator)
                    {
                        Log.Error( $"Orchestration Validation Error: {Name} Failed Validation for the Reason: {validation.LogMessage}");

                        failReasons.Add(validation.UserFriendlyMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Orchestration Validation Error: {Name} Failed to Validate for the Reason", ex);

                failReasons.Add("Internal Orchestration Validation Error: " + ex.Message);

                wasSuccessful = false;
            }
            return wasSuccessful;
        }
        #endregion

        #region GetPreviousOrchestration()
        /// <summary>
        /// Returns the first occurence of the object type T in the found before it in the chain.
        /// </summary>
        /// <typeparam name="T">The class type to search for in the chain.</typeparam>
        public T GetPreviousOrchestration<T>()
        {
            if (PreviousSibling == null)
                return default(T);

            // The search walks backwards only along siblings, never up through Parent. The first
            // match wins.
            for (IOrchestration o = PreviousSibling; o != null; o = o.PreviousSibling)
            {
                if (o is T)
                {
                    T tB = (T)o;
                    return tB;
                }
            }

            return default(T);
        }
        #endregion

        #region GetNextOrchestration()
        /// <summary>
        /// Returns the first occurence of the object type T in the chain.
        /// </summary>
        /// <typeparam name="T">The class type to search for in the chain.</typeparam>
        public T GetNextOrchestration<T>()
        {
            if (NextSibling == null)
                return default(T);

            // The search starts at the next sibling, so this node itself is never a match.
            for (IOrchestration o = NextSibling; o != null; o = o.NextSibling)
            {
                if (o is T)
                {
                    T tB = (T)o;
                    return tB;
                }
            }

            return default(T);
        }
        #endregion

        #region GetLastSibling()
        /// <summary>
        /// Returns the last Orchestratal operation in the line of siblings.
        /// </summary>
        private IOrchestration GetLastSibling()
        {
            IOrchestration lastOrchestration = this;

            // The loop starts at this node, so it returns this node when there is no next sibling.
            for (IOrchestration o = this; o != null; o = o.NextSibling)
            {
                lastOrchestration = o;
            }
            if (lastOrchestration == null)
            {
                throw new Exception("Critital Error: Could not find last Orchestratal operation");
            }
            return lastOrchestration;
        }
        #endregion

        private bool PerformInceptionChecks(IOrchestration orchestration, OrchestrationType requestedType)
        {
            bool moreSiblings = true;

            while (moreSiblings)
            {
                // A node with InceptionChecksEnabled false skips the structure checks, but it
                // still has its Type changed.
                if (orchestration.InceptionChecksEnabled)
                {
                    // Members of a Rollback or Finally chain must be plain leaves, with no child
                    // or nested chains of their own.
                    if (orchestration.Child != null || orchestration.Rollback != null || orchestration.Finally != null)
                    {
                        return false;
                    }

                    if (requestedType == OrchestrationType.Finalize && orchestration.NextSibling != null)
                    {
                        return false;
                    }
                }
                
                orchestration.Type = requestedType;

                if (orchestration.NextSibling == null)
                {
                    moreSiblings = false;
                }
                else
                {
                    orchestration = orchestration.NextSibling;
                }
            }

            return true;
        }

        /// <summary>
        /// The new node is put at the end of the sibling line, and through NextSibling it takes
        /// that line's Parent.
        /// </summary>
        public void Add(IOrchestration orchestration)
        {
            GetLastSibling().NextSibling = orchestration;
        }
    }
}
