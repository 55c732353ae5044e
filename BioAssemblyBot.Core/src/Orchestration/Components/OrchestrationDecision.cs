using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    /// <summary>
    /// Represents a choice that should be presented to the user upon completion of process
    /// being listed from below.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(OrchestrationDecision))]
    public class OrchestrationDecision
    {
        /// <summary>
        /// Create a new OrchestrationDecision, which should point to one or multiple other OrchestrationDecision, that must be notified upon reception of
        /// this decision.
        /// </summary>
        /// <param name="content">Natural language text to represent Orchestratal operation.</param>
        /// <param name="parentDecision">Point to another instance of OrchestrationDecision to backtrack in the decision tree.</param>
        /// <param name="childrenDecisions">Point to one or multiple other OrchestrationDecision objects to create a tree-like behavior.</param>
        public OrchestrationDecision(OrchestrationCommandContent content, OrchestrationDecision parentDecision = null, OrchestrationDecision[] childrenDecisions = null)
        {
            Content = content;
            ParentDecision = parentDecision;
            ChildrenDecisions = childrenDecisions;
        }

        /// <summary>
        /// Create a new OrchestrationDecision, which should point to one or multiple other OrchestrationDecision, that must be notified upon reception of
        /// this decision.
        /// </summary>
        /// <param name="content">Natural language text to represent Orchestratal operation.</param>
        /// <param name="customContent">Used to implement a re-scan button, the text should be a copy of the key, RobotSelector would watch for this</param>
        /// <param name="parentDecision">Point to another instance of OrchestrationDecision to backtrack in the decision tree.</param>
        /// <param name="childrenDecisions">Point to one or multiple other OrchestrationDecision objects to create a tree-like behavior.</param>
        public OrchestrationDecision(OrchestrationCommandContent content, string customContent, OrchestrationDecision parentDecision = null, OrchestrationDecision[] childrenDecisions = null)
            : this(content, parentDecision, childrenDecisions)
        {
            // This value is stored alongside Content; it is not used anywhere in these files.
            CustomContent = customContent;
        }
        /// <summary>
        /// All properties are get-only and fixed at construction.
        /// </summary>
        [DataMember, XmlAttribute]
        public OrchestrationCommandContent Content { get; }

        [DataMember, XmlAttribute]
        public string CustomContent { get; }

        [DataMember, XmlElement]
        public OrchestrationDecision ParentDecision { get; }

        [DataMember, XmlElement]
        public OrchestrationDecision[] ChildrenDecisions { get; }
    }
}
