using System.Collections.Generic;
using Calbetor.GraphQL.Model.Interfaces;

namespace Calbetor.GraphQL.Model.Data.ResourceData
{
    /// <summary>
    /// A named group of status values reported by a resource.
    /// </summary>
    public class ResourceStatusObject : IResourceStatusObject
    {
        public string Name { get; set; }
        public IEnumerable<ResourceStatusObjectProperty> Properties { get; set; }

        public class ResourceStatusObjectProperty
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }
    }
}
