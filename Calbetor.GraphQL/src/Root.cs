/*
 * Holds the single resource that subscription events resolve to.
 */
using Calbetor.GraphQL.BaseClasses;

namespace Calbetor.GraphQL
{
    public class Root
    {
        public Root (AbstractResource resource) { Resource = resource; }
        public AbstractResource Resource { get;  }
    }

}
