/*
 * Wraps one LinkControllerStatus as a subscription result; the parameterless constructor leaves
 * LinkController null until a caller assigns it.
 */
namespace BioAssemblyBot.Core.LinkController
{
    public class LinkControllerSubscriptionResult
    {
        private LinkControllerStatus _linkController;

        public LinkControllerSubscriptionResult()
        { 
        }

        public LinkControllerStatus LinkController    
        {
            get
            {
                return this._linkController;
            }
            set
            {
                this._linkController = value;
            }
        }

    } 
}
