/*
 * Read-only view of a named status group and its name/value properties, exposed as an enumerable.
 */
using System.Collections.Generic;
using Calbetor.GraphQL.Model.Data.ResourceData;

namespace Calbetor.GraphQL.Model.Interfaces
{
    public interface IResourceStatusObject
    {
        string Name { get; }
        IEnumerable<ResourceStatusObject.ResourceStatusObjectProperty> Properties { get; }
    }
}
