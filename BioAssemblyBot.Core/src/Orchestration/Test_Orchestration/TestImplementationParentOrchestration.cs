/*
 * A parent node that holds a SharedMessageData string for its children and, when asked, takes that
 * string from a previous sibling of the same type. TestImplementationOrchestration children read
 * and write this property through their Parent.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.Interfaces;

namespace BioAssemblyBot.Core.Orchestration.Test_Orchestration
{
    public sealed class TestImplementationParentOrchestration : Components.Orchestration
    {
        private string _sharedMessageData;
        private bool _obtainPreviousSiblingSharedData;
        public TestImplementationParentOrchestration (IOrchestration child, string name, bool obtainPreviousSiblingSharedData = false) : base(name,child,10) 
        {
            SetObtainPreviousSiblingSharedData(obtainPreviousSiblingSharedData);
        }

        public string SharedMessageData
        {
            get => _sharedMessageData;
            set => _sharedMessageData = value;
        }
        public bool ObtainPreviousSiblingSharedData => _obtainPreviousSiblingSharedData;

        private void SetObtainPreviousSiblingSharedData(bool obtainPreviousSiblingSharedData)
        {
            _obtainPreviousSiblingSharedData = obtainPreviousSiblingSharedData;
        }

        public override void Execute()
        {
            // The engine runs this node before its children, so they read the copied text and
            // what they write afterwards is kept.
            base.Execute();
            TestImplementationParentOrchestration parent = PreviousSibling as TestImplementationParentOrchestration;
      
            // The copy happens only if the previous sibling is also this type and the flag was set
            // at construction. Otherwise the current value is kept, which is null if nothing has
            // written it.
            if (parent != null && ObtainPreviousSiblingSharedData)
            {
                _sharedMessageData = parent._sharedMessageData;
            }
        }
    }
}
